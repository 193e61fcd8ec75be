/*
 * Runs one admission queue per control point and describes the values it hands out. A lane keeps
 * up to a capacity of holders, an ordered queue of waiters, and a set of members that recently
 * cleared the point. `Request` first reaps stale entries, then checks the cleared set and the
 * optional admission rule, renews existing holders, and admits only the queue head when capacity
 * and headway allow. `Advance` moves a member to the cleared set and starts headway, while release
 * and expiry cancel it. Each transition can be appended to a shared ledger that skips repeats, and
 * keys, leases, verdicts and events are read-only snapshots sized and timed by the policy class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// One control point's queue: up to <see cref="Capacity"/> holders, an
    /// ordered column of waiters, and members that recently cleared the
    /// threshold. Holders and waiters that stop asking for longer than
    /// <see cref="BlacksiteResourceLeasePolicy.StaleSeconds"/> are reaped.
    /// </summary>
    internal sealed class BlacksiteResourceLane
    {
        /// <summary>
        /// Reason given to a waiter whose queue index is past the end of `WaitingBehind`, that is
        /// index 8 or later.
        /// </summary>
        private const string DeepInTheColumn = "waiting deep in the column";

        /// <summary>
        /// Indexed by the waiter's queue index in `TryAdmit`; entry n describes a member n places
        /// back in the queue.
        /// </summary>
        private static readonly string[] WaitingBehind =
        {
            "waiting behind the head",
            "waiting behind 1 member(s)",
            "waiting behind 2 member(s)",
            "waiting behind 3 member(s)",
            "waiting behind 4 member(s)",
            "waiting behind 5 member(s)",
            "waiting behind 6 member(s)",
            "waiting behind 7 member(s)"
        };

        private readonly BlacksiteResourceKey _key;
        private readonly int _capacity;
        private readonly float _headwaySeconds;
        /// <summary>
        /// Returns null to let the member continue, or refusal text. `Request` evaluates it before
        /// looking at holders or the queue, so it can refuse a member that is already waiting.
        /// </summary>
        private readonly System.Func<ulong, float, string> _admissionRule;
        /// <summary>
        /// Built once in the constructor so `TryAdmit` returns the same strings without allocating
        /// on every call.
        /// </summary>
        private readonly string _capacityRefusal;
        private readonly string _headwayRefusal;
        /// <summary>
        /// Latest time passed to any timed call; `Release` takes no time, so it stamps its event
        /// with this value.
        /// </summary>
        private float _lastNow;
        /// <summary>
        /// Stays null until `AttachEvents` runs; while it is null, `Record` does nothing.
        /// </summary>
        private List<BlacksiteBrokerEvent> _events;
        private readonly List<Holder> _holders = new List<Holder>();
        private readonly List<Waiter> _waiting = new List<Waiter>();
        /// <summary>
        /// Maps each member to the time it cleared; `PruneCleared` drops entries older than
        /// `ClearedSeconds`.
        /// </summary>
        private readonly Dictionary<ulong, float> _cleared = new Dictionary<ulong, float>();
        /// <summary>
        /// Reused buffer so `PruneCleared` never removes from `_cleared` while it is enumerating
        /// it.
        /// </summary>
        private readonly List<ulong> _scratch = new List<ulong>();
        /// <summary>
        /// Last action and reason logged per member, which `Record` uses to skip repeats.
        /// </summary>
        private readonly Dictionary<ulong, LastRecord> _lastRecorded = new Dictionary<ulong, LastRecord>();
        /// <summary>
        /// Negative infinity means no headway is pending: now minus negative infinity is positive
        /// infinity, which is never below the headway.
        /// </summary>
        private float _lastClearedAt = float.NegativeInfinity;
        /// <summary>
        /// Starts at 1 because a lease id of 0 marks an invalid lease.
        /// </summary>
        private int _nextLeaseId = 1;
        private int _eventCap = int.MaxValue;

        internal BlacksiteResourceLane(BlacksiteResourceKey key, int capacity, float headwaySeconds,
            System.Func<ulong, float, string> admissionRule = null)
        {
            _key = key;
            // A capacity of zero or less becomes 1, so a lane built from `Capacity(None)`, which
            // returns 0, still seats one member.
            _capacity = capacity < 1 ? 1 : capacity;
            // Written as a positive test so that negative and NaN headways both become zero.
            _headwaySeconds = headwaySeconds > 0f ? headwaySeconds : 0f;
            _admissionRule = admissionRule;
            _capacityRefusal = "at capacity " + _capacity.ToString();
            // For example, a headway of 0.6 gives "headway of 0.60s not spent".
            _headwayRefusal = "headway of " + _headwaySeconds.ToString("0.00") + "s not spent";
        }

        internal BlacksiteResourceKey Key
        {
            get { return _key; }
        }

        internal int Capacity
        {
            get { return _capacity; }
        }

        internal float HeadwaySeconds
        {
            get { return _headwaySeconds; }
        }

        internal int Occupants
        {
            get { return _holders.Count; }
        }

        internal int Waiting
        {
            get { return _waiting.Count; }
        }

        internal int Cleared
        {
            get { return _cleared.Count; }
        }

        /// <summary>
        /// Only `Tick` and `Clear` write these two properties; `Request` and the other calls leave
        /// them unchanged.
        /// </summary>
        internal BlacksiteBrokerAction LastAction { get; private set; }

        internal string LastActionReason { get; private set; }

        /// <summary>Route this lane's transitions into a shared, bounded
        /// ledger; a non-positive cap means unbounded.</summary>
        internal void AttachEvents(List<BlacksiteBrokerEvent> sink, int cap)
        {
            _events = sink;
            // A zero or negative cap is stored as `int.MaxValue`, which makes the ledger
            // unbounded.
            _eventCap = cap > 0 ? cap : int.MaxValue;
        }

        /// <summary>Ask for the point: renews a holder, admits the queue
        /// head when capacity and headway allow, else queues the member.</summary>
        internal BlacksiteBrokerVerdict Request(ulong member, float now, string reason)
        {
            _lastNow = now;
            // Sweeping first means stale holders no longer count against capacity and stale
            // waiters no longer stand ahead of this member.
            Sweep(now);

            // A recently cleared member is told `Granted` with a default (invalid) lease and place
            // -1. It does not take a holder seat and no event is recorded.
            if (_cleared.ContainsKey(member))
            {
                return new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Granted, default(BlacksiteResourceLease), -1,
                    _waiting.Count, _capacity, 0f, "cleared");
            }

            if (_admissionRule != null)
            {
                string refusal = _admissionRule(member, now);
                if (refusal != null)
                {
                    // Refusal removes the member from the queue but does not touch `_holders`.
                    int queuedAt = WaiterIndex(member);
                    if (queuedAt >= 0)
                    {
                        _waiting.RemoveAt(queuedAt);
                    }

                    Record(now, member, BlacksiteBrokerAction.Refused, -1, 0f, refusal);
                    return new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Refused, default(BlacksiteResourceLease),
                        -1, _waiting.Count, _capacity, 0f, refusal);
                }
            }

            // An existing holder is renewed before the queue is considered, so holding a seat
            // never depends on queue position.
            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                return Reassert(heldAt, now, reason);
            }

            int waiterAt = WaiterIndex(member);
            if (waiterAt < 0)
            {
                // New waiters join at the back with `Since` and `SeenAt` both set to now.
                _waiting.Add(new Waiter { Member = member, Since = now, SeenAt = now });
                waiterAt = _waiting.Count - 1;
            }
            else
            {
                // `Waiter` is a struct, so the copy must be written back or the refreshed `SeenAt`
                // is lost. `Since` is kept, so the reported wait keeps growing.
                Waiter entry = _waiting[waiterAt];
                entry.SeenAt = now;
                _waiting[waiterAt] = entry;
            }

            // Example with capacity 1 and headway 0.6: while A holds, B at index 0 gets "at
            // capacity 1". A advances at 10.2. At 10.5 the gap of 0.3 is below 0.599, so B gets
            // the headway refusal; at 10.8 B is granted.
            string blocked = TryAdmit(waiterAt, now);
            if (blocked != null)
            {
                // A blocked member stays queued; its place counts holders first, so the head of a
                // full lane with one holder reports place 1.
                return Queue(member, waiterAt, now, blocked);
            }

            return Grant(waiterAt, member, now, reason);
        }

        /// <summary>The member passed the point: a holder (or the queue head
        /// of an empty lane) moves to the cleared set and starts headway.</summary>
        internal void Advance(ulong member, float now)
        {
            // `Advance` does no sweep, so it acts on the lane exactly as the last timed call left
            // it.
            _lastNow = now;
            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                _holders.RemoveAt(heldAt);
            }
            else
            {
                // A non-holder may clear only when no one holds and it is the queue head. In any
                // other case the call is a no-op and records nothing.
                if (_holders.Count > 0 || _waiting.Count == 0 || _waiting[0].Member != member)
                {
                    return;
                }

                _waiting.RemoveAt(0);
            }

            // A repeated clear keeps the first timestamp, so the `ClearedSeconds` window is
            // measured from the first clear.
            if (!_cleared.ContainsKey(member))
            {
                _cleared[member] = now;
            }

            // Stamping the clear time starts headway, which `TryAdmit` then enforces for the next
            // queue head.
            _lastClearedAt = now;
            Record(now, member, BlacksiteBrokerAction.Advanced, -1, 0f, "cleared the threshold");
        }

        /// <summary>Drop every trace of the member from this lane.</summary>
        internal void Release(ulong member)
        {
            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                // Recorded before removal, so the event's first-holder snapshot can still show
                // this member.
                Record(_lastNow, member, BlacksiteBrokerAction.Released, -1, 0f, "released");
                _holders.RemoveAt(heldAt);
                // Releasing a holder cancels any pending headway so the next member is not held
                // back.
                _lastClearedAt = float.NegativeInfinity;
            }

            int waiterAt = WaiterIndex(member);
            if (waiterAt >= 0)
            {
                // Releasing a waiter or a cleared member records no event.
                _waiting.RemoveAt(waiterAt);
            }

            _cleared.Remove(member);
            // Forgetting the last record means this member's next action is logged even if it
            // repeats the previous one.
            _lastRecorded.Remove(member);
        }

        /// <summary>Put the member first in line: to the front of the
        /// holders if it holds, else to the front of the queue while there
        /// is room.</summary>
        internal void Serve(ulong member, float now)
        {
            _lastNow = now;
            Sweep(now);
            // `Serve` never admits or records anything; it only reorders so that `TryGetHolder()`
            // or the next `Request` favours this member.
            if (_cleared.ContainsKey(member))
            {
                return;
            }

            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                // `Holder` is a struct: the refreshed copy is written back at index 0 or
                // reinserted at the front.
                Holder holder = _holders[heldAt];
                holder.SeenAt = now;
                if (heldAt == 0)
                {
                    _holders[0] = holder;
                    return;
                }

                _holders.RemoveAt(heldAt);
                _holders.Insert(0, holder);
                return;
            }

            // When every seat is taken, a non-holder is left where it is rather than moved to the
            // queue head.
            if (_holders.Count >= _capacity)
            {
                return;
            }

            int waiterAt = WaiterIndex(member);
            if (waiterAt < 0)
            {
                // Inserting at index 0 pushes every existing waiter back one place.
                _waiting.Insert(0, new Waiter { Member = member, Since = now, SeenAt = now });
                return;
            }

            Waiter waiter = _waiting[waiterAt];
            waiter.SeenAt = now;
            if (waiterAt == 0)
            {
                _waiting[0] = waiter;
                return;
            }

            _waiting.RemoveAt(waiterAt);
            _waiting.Insert(0, waiter);
        }

        /// <summary>Holder index, or holders plus queue index; -1 when the
        /// member is not in the lane.</summary>
        internal int Place(ulong member)
        {
            // Positions are combined; with two holders, a member at queue index 1 is at place 3.
            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                return heldAt;
            }

            int waiterAt = WaiterIndex(member);
            if (waiterAt >= 0)
            {
                return _holders.Count + waiterAt;
            }

            return -1;
        }

        /// <summary>Join the queue without asking for admission; returns the
        /// member's place.</summary>
        internal int Enrol(ulong member, float now)
        {
            // `Enrol` neither sweeps, admits nor records; a new waiter gets place holders plus
            // waiting count minus one.
            _lastNow = now;
            int heldAt = HolderIndex(member);
            if (heldAt >= 0)
            {
                return heldAt;
            }

            int waiterAt = WaiterIndex(member);
            if (waiterAt < 0)
            {
                _waiting.Add(new Waiter { Member = member, Since = now, SeenAt = now });
                return _holders.Count + _waiting.Count - 1;
            }

            Waiter waiter = _waiting[waiterAt];
            waiter.SeenAt = now;
            _waiting[waiterAt] = waiter;
            return _holders.Count + waiterAt;
        }

        internal bool TryGetHolder(out BlacksiteResourceLease lease)
        {
            lease = default(BlacksiteResourceLease);
            if (_holders.Count == 0)
            {
                return false;
            }

            // Reports the holder at index 0, which `Serve` can move to the front.
            Holder first = _holders[0];
            lease = LeaseOf(in first);
            return true;
        }

        internal bool TryGetHolder(ulong member, out BlacksiteResourceLease lease)
        {
            lease = default(BlacksiteResourceLease);
            int heldAt = HolderIndex(member);
            if (heldAt < 0)
            {
                return false;
            }

            Holder holder = _holders[heldAt];
            lease = LeaseOf(in holder);
            return true;
        }

        internal bool Holds(ulong member)
        {
            return HolderIndex(member) >= 0;
        }

        internal bool IsWaiting(ulong member)
        {
            return WaiterIndex(member) >= 0;
        }

        internal bool HasCleared(ulong member)
        {
            return _cleared.ContainsKey(member);
        }

        internal float LongestWaitSeconds(float now)
        {
            float longest = 0f;
            foreach (Waiter waiter in _waiting)
            {
                // Measured from `Since`, not `SeenAt`, so refreshing a waiter does not reset its
                // wait; an empty queue gives 0.
                float waited = now - waiter.Since;
                if (waited > longest)
                {
                    longest = waited;
                }
            }

            return longest;
        }

        internal float LongestHoldSeconds(float now)
        {
            float longest = 0f;
            foreach (Holder holder in _holders)
            {
                float held = now - holder.GrantedAt;
                if (held > longest)
                {
                    longest = held;
                }
            }

            return longest;
        }

        internal ulong WaiterAt(int index)
        {
            // An out-of-range index yields member 0.
            if (index < 0 || index >= _waiting.Count)
            {
                return 0UL;
            }

            return _waiting[index].Member;
        }

        internal float WaitStartedAt(ulong member)
        {
            int waiterAt = WaiterIndex(member);
            // Returns 0 when the member is not queued.
            return waiterAt >= 0 ? _waiting[waiterAt].Since : 0f;
        }

        internal void CollectCleared(List<ulong> destination, List<float> clearedAt)
        {
            // Appends to two parallel lists without clearing them; the order is the dictionary's
            // enumeration order.
            foreach (KeyValuePair<ulong, float> entry in _cleared)
            {
                destination.Add(entry.Key);
                clearedAt.Add(entry.Value);
            }
        }

        /// <summary>Reap every stale holder and waiter and forget old
        /// clears.</summary>
        internal void Sweep(float now)
        {
            _lastNow = now;
            // Walks backwards so that `RemoveAt` does not skip the entry after a removed one.
            for (int i = _holders.Count - 1; i >= 0; i--)
            {
                // Written as a negated `<=` so that a NaN gap also counts as stale. With `SeenAt`
                // 5 and stale time 2, the entry survives at 7 and is reaped at 7.01.
                if (!(now - _holders[i].SeenAt <= BlacksiteResourceLeasePolicy.StaleSeconds))
                {
                    Record(now, _holders[i].Member, BlacksiteBrokerAction.Expired, -1, 0f, "holder timeout");
                    _holders.RemoveAt(i);
                    // A reaped holder cancels pending headway, as `Release` does.
                    _lastClearedAt = float.NegativeInfinity;
                }
            }

            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                if (!(now - _waiting[i].SeenAt <= BlacksiteResourceLeasePolicy.StaleSeconds))
                {
                    Record(now, _waiting[i].Member, BlacksiteBrokerAction.Expired, -1, now - _waiting[i].Since,
                        "waiter timeout");
                    _waiting.RemoveAt(i);
                }
            }

            // Dropping old clears here is what lets a cleared member be queued again after
            // `ClearedSeconds`.
            PruneCleared(now);
        }

        /// <summary>Expire at most one stale holder or, failing that, one
        /// stale waiter; true when something expired.</summary>
        internal bool Tick(float now, out BlacksiteResourceLease expired, out ulong expiredWaiter)
        {
            expired = default(BlacksiteResourceLease);
            expiredWaiter = 0UL;
            // Reset on every call, so the properties describe only this tick's expiry or None.
            LastAction = BlacksiteBrokerAction.None;
            LastActionReason = null;
            _lastNow = now;
            PruneCleared(now);

            // Holders are checked before waiters, so waiters are not looked at when a holder
            // expires this tick. Removing while iterating forwards works only because the loop
            // returns immediately.
            for (int i = 0; i < _holders.Count; i++)
            {
                Holder holder = _holders[i];
                if (!(now - holder.SeenAt <= BlacksiteResourceLeasePolicy.StaleSeconds))
                {
                    // The lease is taken before removal; its `ExpiresAt` is the holder's last
                    // `SeenAt` plus the stale time.
                    expired = LeaseOf(in holder);
                    LastAction = BlacksiteBrokerAction.Expired;
                    LastActionReason = "holder timeout";
                    Record(now, holder.Member, BlacksiteBrokerAction.Expired, -1, 0f, LastActionReason);
                    _holders.RemoveAt(i);
                    _lastClearedAt = float.NegativeInfinity;
                    return true;
                }
            }

            for (int i = 0; i < _waiting.Count; i++)
            {
                Waiter waiter = _waiting[i];
                if (!(now - waiter.SeenAt <= BlacksiteResourceLeasePolicy.StaleSeconds))
                {
                    expiredWaiter = waiter.Member;
                    LastAction = BlacksiteBrokerAction.Expired;
                    LastActionReason = "waiter timeout";
                    Record(now, waiter.Member, BlacksiteBrokerAction.Expired, -1, now - waiter.Since,
                        LastActionReason);
                    _waiting.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }

        internal bool IsIdle(float now)
        {
            // `now` is not consulted; stale entries still count until a sweep or tick removes
            // them.
            return _holders.Count == 0 && _waiting.Count == 0 && _cleared.Count == 0;
        }

        internal void Clear()
        {
            // Resets occupancy and the ledger dedupe, but keeps the lease counter and the attached
            // ledger.
            _holders.Clear();
            _waiting.Clear();
            _cleared.Clear();
            _lastRecorded.Clear();
            _lastClearedAt = float.NegativeInfinity;
            LastAction = BlacksiteBrokerAction.None;
            LastActionReason = null;
        }

        private BlacksiteBrokerVerdict Reassert(int index, float now, string reason)
        {
            Holder holder = _holders[index];
            holder.SeenAt = now;
            // Written back because `Holder` is a value type held in a list.
            _holders[index] = holder;
            BlacksiteResourceLease lease = LeaseOf(in holder);
            // Renewing with the same reason as the last logged action is skipped by `Record`, so
            // steady renewal logs once.
            Record(now, holder.Member, BlacksiteBrokerAction.Renewed, index, 0f, reason);
            return new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Renewed, lease, index, _waiting.Count, _capacity,
                0f, reason);
        }

        /// <summary>Why the waiter at this queue index may not enter yet;
        /// null when it may.</summary>
        private string TryAdmit(int waiter, float now)
        {
            // Only the queue head may enter, so the checks run in order: queue position, then
            // capacity, then headway.
            if (waiter != 0)
            {
                return waiter < WaitingBehind.Length ? WaitingBehind[waiter] : DeepInTheColumn;
            }

            if (_holders.Count >= _capacity)
            {
                return _capacityRefusal;
            }

            // The slack admits a member whose gap falls a hair short, for example 0.5995 against a
            // headway of 0.6.
            if (_headwaySeconds > 0f
                && now - _lastClearedAt < _headwaySeconds - BlacksiteResourceLeasePolicy.HeadwaySlack)
            {
                return _headwayRefusal;
            }

            return null;
        }

        private BlacksiteBrokerVerdict Grant(int waiter, ulong member, float now, string reason)
        {
            // The waiter leaves the queue and its holder entry is appended, so the place returned
            // is the last holder index.
            _waiting.RemoveAt(waiter);
            Holder holder = new Holder
            {
                Member = member,
                LeaseId = NextLeaseId(),
                Reason = reason,
                GrantedAt = now,
                SeenAt = now
            };
            _holders.Add(holder);
            int place = _holders.Count - 1;
            BlacksiteResourceLease lease = LeaseOf(in holder);
            Record(now, member, BlacksiteBrokerAction.Granted, place, 0f, reason);
            return new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Granted, lease, place, _waiting.Count, _capacity,
                0f, reason);
        }

        private BlacksiteBrokerVerdict Queue(ulong member, int waiter, float now, string refusal)
        {
            // Measured from when the member first joined the queue.
            float waitedFor = now - _waiting[waiter].Since;
            int place = _holders.Count + waiter;
            Record(now, member, BlacksiteBrokerAction.Queued, place, waitedFor, refusal);
            return new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Queued, default(BlacksiteResourceLease), place,
                _waiting.Count, _capacity, waitedFor, refusal);
        }

        /// <summary>Lease ids never hand out zero, which marks an invalid
        /// lease.</summary>
        private int NextLeaseId()
        {
            // In C#'s default unchecked context, `int.MaxValue` is followed by negative ids. Only
            // zero is skipped: handing out -1 makes the counter 0, which is reset to 1.
            int id = _nextLeaseId++;
            if (_nextLeaseId == 0)
            {
                _nextLeaseId = 1;
            }

            return id;
        }

        private BlacksiteResourceLease LeaseOf(in Holder holder)
        {
            // The lease expires at the stale deadline counted from the holder's last refresh, not
            // from the grant.
            return new BlacksiteResourceLease(holder.LeaseId, _key, holder.Member, holder.Reason, holder.GrantedAt,
                holder.SeenAt + BlacksiteResourceLeasePolicy.StaleSeconds);
        }

        private void PruneCleared(float now)
        {
            if (_cleared.Count == 0)
            {
                return;
            }

            _scratch.Clear();
            foreach (KeyValuePair<ulong, float> entry in _cleared)
            {
                // A clear must be strictly older than `ClearedSeconds`: at exactly 12 s it is
                // kept.
                if (now - entry.Value > BlacksiteResourceLeasePolicy.ClearedSeconds)
                {
                    _scratch.Add(entry.Key);
                }
            }

            foreach (ulong member in _scratch)
            {
                _cleared.Remove(member);
                // The member's dedupe record goes with it, so its next event is logged afresh.
                _lastRecorded.Remove(member);
            }

            _scratch.Clear();
        }

        /// <summary>
        /// Linear scans are used because a lane holds a small number of members.
        /// </summary>
        private int HolderIndex(ulong member)
        {
            for (int i = 0; i < _holders.Count; i++)
            {
                if (_holders[i].Member == member)
                {
                    return i;
                }
            }

            return -1;
        }

        private int WaiterIndex(ulong member)
        {
            for (int i = 0; i < _waiting.Count; i++)
            {
                if (_waiting[i].Member == member)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Append one transition to the ledger, skipping a repeat
        /// of the member's last action with the same reason.</summary>
        private void Record(float now, ulong member, BlacksiteBrokerAction action, int place, float waitedFor,
            string reason)
        {
            if (_events == null)
            {
                return;
            }

            LastRecord last;
            // Skips an action that matches the member's last logged action with ordinal-equal
            // reason text.
            if (_lastRecorded.TryGetValue(member, out last) && last.Action == action
                && string.Equals(last.Reason, reason, System.StringComparison.Ordinal))
            {
                return;
            }

            // When the ledger is full, the action is dropped and `_lastRecorded` is left
            // unchanged.
            if (_events.Count >= _eventCap)
            {
                return;
            }

            _lastRecorded[member] = new LastRecord { Action = action, Reason = reason };

            ulong holderMember = 0UL;
            float heldFor = 0f;
            float expiresIn = 0f;
            // The event snapshots the holder at index 0, or member 0 and zero durations when no
            // one holds.
            if (_holders.Count > 0)
            {
                Holder first = _holders[0];
                BlacksiteResourceLease lease = LeaseOf(in first);
                holderMember = lease.Holder;
                heldFor = lease.HeldFor(now);
                expiresIn = lease.ExpiresIn(now);
            }

            _events.Add(new BlacksiteBrokerEvent(member, _key, action, place, _waiting.Count, _capacity,
                holderMember, heldFor, expiresIn, waitedFor, reason));
        }

        /// <summary>
        /// Mutable value type; each edit made through a local copy must be stored back into
        /// `_holders`.
        /// </summary>
        private struct Holder
        {
            internal ulong Member;
            internal int LeaseId;
            internal string Reason;
            internal float GrantedAt;
            internal float SeenAt;
        }

        private struct LastRecord
        {
            internal BlacksiteBrokerAction Action;
            internal string Reason;
        }

        /// <summary>
        /// `Since` is when the member joined the queue; `SeenAt` is its last refresh and drives
        /// reaping.
        /// </summary>
        private struct Waiter
        {
            internal ulong Member;
            internal float Since;
            internal float SeenAt;
        }
    }

    /// <summary>
    /// Identity of one control point. <c>Id</c> is opaque to the broker --
    /// an <c>Interactable</c> key, a route anchor ordinal, or an adapter
    /// hash, whatever is stable for that kind.
    /// </summary>
    internal readonly struct BlacksiteResourceKey : System.IEquatable<BlacksiteResourceKey>
    {
        internal readonly BlacksiteResourceKind Kind;
        internal readonly long Id;

        internal BlacksiteResourceKey(BlacksiteResourceKind kind, long id = 0L)
        {
            Kind = kind;
            Id = id;
        }

        internal bool IsValid
        {
            // Only the kind decides validity; an id of 0 is a legitimate key.
            get { return Kind != BlacksiteResourceKind.None; }
        }

        internal string Token
        {
            get
            {
                // For example, a doorway with id 42 yields "Doorway:42".
                return Kind == BlacksiteResourceKind.None
                    ? "none"
                    : Kind + ":" + Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        internal static BlacksiteResourceKey Doorway(int interactionKey)
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.Doorway, interactionKey);
        }

        internal static BlacksiteResourceKey ObjectiveLock(int interactionKey)
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.ObjectiveLock, interactionKey);
        }

        internal static BlacksiteResourceKey RouteDoorway(long doorwayKey)
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.RouteDoorway, doorwayKey);
        }

        internal static BlacksiteResourceKey Elevator(object adapterKey)
        {
            // Uses the runtime identity hash, not any overridden `GetHashCode`. The cast to uint
            // keeps the id non-negative, and null maps to 0.
            return new BlacksiteResourceKey(BlacksiteResourceKind.Elevator,
                adapterKey == null
                    ? 0L
                    : (long)(uint)System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(adapterKey));
        }

        internal static BlacksiteResourceKey WorldLadder(object ladder)
        {
            // Without the uint cast, a negative identity hash gives a negative id here.
            return new BlacksiteResourceKey(BlacksiteResourceKind.WorldLadder,
                ladder == null ? 0L : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(ladder));
        }

        internal static BlacksiteResourceKey Objective(ulong objectId)
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.Objective, (long)objectId);
        }

        internal static BlacksiteResourceKey ObjectiveBoard()
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.ObjectiveBoard, 0L);
        }

        internal static BlacksiteResourceKey ShipLadder()
        {
            return new BlacksiteResourceKey(BlacksiteResourceKind.ShipLadder, 0L);
        }

        public bool Equals(BlacksiteResourceKey other)
        {
            return Kind == other.Kind && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is BlacksiteResourceKey && Equals((BlacksiteResourceKey)obj);
        }

        public override int GetHashCode()
        {
            // Folds the 64-bit id into 32 bits: an id of 1<<32 gives 2^32 xor 1, which truncates
            // to 1.
            return ((int)Kind * 397) ^ (int)(Id ^ (Id >> 32));
        }

        public override string ToString()
        {
            return Token;
        }

        public static bool operator ==(BlacksiteResourceKey a, BlacksiteResourceKey b) { return a.Equals(b); }
        public static bool operator !=(BlacksiteResourceKey a, BlacksiteResourceKey b) { return !a.Equals(b); }
    }

    /// <summary>
    /// Inert evidence of an admission. An operator can read who holds a
    /// point and until when; it is not meant to be stored, shared or
    /// replayed across steps.
    /// </summary>
    internal readonly struct BlacksiteResourceLease
    {
        internal readonly int Id;
        internal readonly BlacksiteResourceKey Resource;
        internal readonly ulong Holder;
        internal readonly string Reason;
        internal readonly float GrantedAt;
        internal readonly float ExpiresAt;

        internal BlacksiteResourceLease(int id, BlacksiteResourceKey resource, ulong holder, string reason,
            float grantedAt, float expiresAt)
        {
            Id = id;
            Resource = resource;
            Holder = holder;
            Reason = reason;
            GrantedAt = grantedAt;
            ExpiresAt = expiresAt;
        }

        internal bool IsValid
        {
            // Default leases, such as those returned for queued, refused or cleared members, have
            // id 0 and are invalid.
            get { return Id != 0 && Resource.IsValid; }
        }

        /// <summary>Seconds the lease has been continuously held at
        /// <paramref name="now"/>; zero for an invalid lease.</summary>
        internal float HeldFor(float now)
        {
            if (!IsValid)
            {
                return 0f;
            }

            float held = now - GrantedAt;
            return held > 0f ? held : 0f;
        }

        /// <summary>Seconds until this lease expires, seen from
        /// <paramref name="now"/>; zero for an invalid lease.</summary>
        internal float ExpiresIn(float now)
        {
            if (!IsValid)
            {
                return 0f;
            }

            float left = ExpiresAt - now;
            return left > 0f ? left : 0f;
        }
    }

    /// <summary>
    /// What a broker request returned. <see cref="Outcome"/> is the protocol
    /// result ever worth remembering; <see cref="Lease"/> is evidence for one
    /// tick and must be re-requested rather than stored.
    /// </summary>
    internal readonly struct BlacksiteBrokerVerdict
    {
        internal readonly BlacksiteWaitOutcome Outcome;
        internal readonly BlacksiteResourceLease Lease;
        /// <summary>0 = holder, 1 = next, n = n-th behind; -1 when not seated.</summary>
        internal readonly int Place;
        internal readonly int Waiting;
        internal readonly int Capacity;
        internal readonly float WaitedFor;
        internal readonly string Reason;

        internal BlacksiteBrokerVerdict(BlacksiteWaitOutcome outcome, BlacksiteResourceLease lease, int place,
            int waiting, int capacity, float waitedFor, string reason)
        {
            Outcome = outcome;
            Lease = lease;
            Place = place;
            Waiting = waiting;
            Capacity = capacity;
            WaitedFor = waitedFor;
            Reason = reason;
        }

        /// <summary>True when the member may proceed on its admitted path.</summary>
        internal bool Admitted
        {
            // A cleared member also gets `Granted`, so `Admitted` can be true with an invalid
            // lease.
            get { return Outcome == BlacksiteWaitOutcome.Granted || Outcome == BlacksiteWaitOutcome.Renewed; }
        }
    }

    /// <summary>
    /// One bounded, compact, append-only transition in a lane's ledger. A
    /// member's action is recorded again only when the action or its reason
    /// text changes.
    /// </summary>
    internal readonly struct BlacksiteBrokerEvent
    {
        internal readonly ulong Member;
        internal readonly BlacksiteResourceKey Resource;
        internal readonly BlacksiteBrokerAction Action;
        internal readonly int Place;
        internal readonly int Waiting;
        internal readonly int Capacity;
        internal readonly ulong Holder;
        internal readonly float HeldFor;
        internal readonly float ExpiresIn;
        internal readonly float WaitedFor;
        internal readonly string Reason;

        internal BlacksiteBrokerEvent(ulong member, BlacksiteResourceKey resource, BlacksiteBrokerAction action,
            int place, int waiting, int capacity, ulong holder, float heldFor, float expiresIn, float waitedFor,
            string reason)
        {
            Member = member;
            Resource = resource;
            Action = action;
            Place = place;
            Waiting = waiting;
            Capacity = capacity;
            Holder = holder;
            HeldFor = heldFor;
            ExpiresIn = expiresIn;
            WaitedFor = waitedFor;
            Reason = reason;
        }
    }

    /// <summary>Duration policy for the broker's leases.</summary>
    internal static class BlacksiteResourceLeasePolicy
    {
        /// <summary>A holder or waiter that goes this long without asking
        /// again is reaped.</summary>
        internal const float StaleSeconds = 2f;
        /// <summary>How long a member that cleared the threshold keeps
        /// passing without queuing again.</summary>
        internal const float ClearedSeconds = 12f;
        /// <summary>Clock slack on the headway read.</summary>
        internal const float HeadwaySlack = 0.001f;

        /// <summary>Capacity per resource kind.</summary>
        internal static int Capacity(BlacksiteResourceKind kind)
        {
            // The lane constructor clamps any result below 1 up to 1.
            switch (kind)
            {
                // Four members may hold a route-selected gate at once.
                case BlacksiteResourceKind.RouteDoorway:
                    return 4;
                // A ladder is one traversal point: one at a time.
                case BlacksiteResourceKind.WorldLadder:
                    return 1;
                // No capacity for an invalid key.
                case BlacksiteResourceKind.None:
                    return 0;
                default:
                    return 1;
            }
        }

        /// <summary>Spacing after a clear before the next member is admitted;
        /// only doorways and objective locks keep one.</summary>
        internal static float HeadwaySeconds(BlacksiteResourceKind kind)
        {
            // Any other kind gets no headway, so its next member can enter in the same tick
            // another clears.
            switch (kind)
            {
                case BlacksiteResourceKind.Doorway:
                case BlacksiteResourceKind.ObjectiveLock:
                    return 0.6f;
                default:
                    return 0f;
            }
        }

        /// <summary>Short lane-state word for status/diagnostic surfaces.</summary>
        internal static string Token(BlacksiteBrokerAction action)
        {
            switch (action)
            {
                case BlacksiteBrokerAction.Granted: return "granted";
                case BlacksiteBrokerAction.Renewed: return "renewed";
                case BlacksiteBrokerAction.Released: return "released";
                case BlacksiteBrokerAction.Expired: return "expired";
                case BlacksiteBrokerAction.Refused: return "refused";
                case BlacksiteBrokerAction.Queued: return "queued";
                case BlacksiteBrokerAction.Advanced: return "advanced";
                default: return "none";
            }
        }

        /// <summary>Map a lease outcome token into the broker's action
        /// vocabulary; outcomes with no lane meaning stay none.</summary>
        internal static BlacksiteBrokerAction Action(BlacksiteWaitOutcome outcome)
        {
            // Outcomes without a case here become `None`.
            switch (outcome)
            {
                case BlacksiteWaitOutcome.Granted: return BlacksiteBrokerAction.Granted;
                case BlacksiteWaitOutcome.Renewed: return BlacksiteBrokerAction.Renewed;
                case BlacksiteWaitOutcome.Queued: return BlacksiteBrokerAction.Queued;
                case BlacksiteWaitOutcome.Refused: return BlacksiteBrokerAction.Refused;
                default: return BlacksiteBrokerAction.None;
            }
        }

        /// <summary>Every broker-managed kind, for generic scans.</summary>
        internal static readonly BlacksiteResourceKind[] Kinds =
            (BlacksiteResourceKind[])System.Enum.GetValues(typeof(BlacksiteResourceKind));
    }
}
