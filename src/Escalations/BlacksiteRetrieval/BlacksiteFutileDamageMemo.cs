using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Remembers, per damage contact, whether repeated strikes have failed to land. After a few strikes that
    /// deal no damage the contact is given up on.
    ///
    /// A hit that deals damage clears the tally. Contacts are bounded so an arbitrary stream of props cannot
    /// grow the set of contacts it has judged.
    /// </summary>
    internal sealed class BlacksiteFutileDamageMemo
    {
        /// <summary>
        /// How many clean misses, with no damage landing, it takes before a contact is left alone.
        /// </summary>
        internal const int FutileHitsBeforeGivingUp = 3;

        /// <summary>
        /// Hard bound on how many contacts are remembered at once. When it is reached the least-determined
        /// entry is dropped, so memory stays bounded.
        /// </summary>
        internal const int MaxTrackedContacts = 64;

        internal int TrackedCount => _entries.Count;

        internal bool IsExcluded(ulong contact)
        {
            return _entries.TryGetValue(contact, out Entry entry) && entry.GaveUp;
        }

        internal int HitsAgainst(ulong contact)
        {
            return _entries.TryGetValue(contact, out Entry entry) ? entry.Hits : 0;
        }

        /// <summary>
        /// Returns true only on the strike that first crosses the give-up threshold. Later calls on
        /// an excluded contact return false, and so do calls on a new contact that cannot be
        /// stored.
        /// </summary>
        internal bool RecordHit(ulong contact, int healthBefore, int healthAfter)
        {
            bool known = _entries.TryGetValue(contact, out Entry entry);
            if (known && entry.GaveUp)
                return false;

            // Any damage means the target is strikeable: keep hitting it and start the tally again if a
            // later strike then fails to land.
            if (healthAfter != healthBefore)
            {
                if (known && entry.Hits != 0)
                {
                    entry.Hits = 0;
                    _entries[contact] = entry;
                }

                return false;
            }

            if (!known)
            {
                // An untracked contact whose strike changed health is never added, so only misses
                // take up room.
                if (!TryMakeRoom())
                    return false;

                entry = default;
            }

            entry.Hits++;
            // The third consecutive miss settles the verdict for good; only Reset clears it.
            entry.GaveUp = entry.Hits >= FutileHitsBeforeGivingUp;
            _entries[contact] = entry;
            return entry.GaveUp;
        }

        internal void Reset()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Makes room for one more contact. When the memo is full, the least-determined entry is dropped: one
        /// already held as a definite verdict is worth more than a contact with a single failed strike, and
        /// this keeps the memo bounded without losing a new judgement. Returns false only when every held
        /// contact is a settled exclusion, in which case the new one is simply not remembered.
        /// </summary>
        private bool TryMakeRoom()
        {
            if (_entries.Count < MaxTrackedContacts)
                return true;

            bool found = false;
            ulong victim = 0;
            int leastHits = int.MaxValue;
            foreach (KeyValuePair<ulong, Entry> pair in _entries)
            {
                // Settled exclusions are never evicted.
                if (pair.Value.GaveUp)
                    continue;

                // The smallest judgement is the cheapest to reach again. Tie on the smaller key so the
                // choice does not depend on dictionary enumeration order.
                if (!found || pair.Value.Hits < leastHits || (pair.Value.Hits == leastHits && pair.Key < victim))
                {
                    found = true;
                    victim = pair.Key;
                    leastHits = pair.Value.Hits;
                }
            }

            if (!found)
                return false;

            _entries.Remove(victim);
            return true;
        }

        private struct Entry
        {
            internal int Hits;
            internal bool GaveUp;
        }

        private readonly Dictionary<ulong, Entry> _entries = new Dictionary<ulong, Entry>();
    }
}
