/*
 * Caches one threat classification for a single enemy and fact byte. Store fills the entry, TryGet
 * hits only on that same enemy reference with equal facts, and Invalidate empties it.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // One cached threat description, valid for a single contact and fact byte.
    internal struct BlacksiteThreatDescriptionCache
    {
        private object _contact;
        private BlacksiteThreatClass _class;
        private byte _facts;
        private bool _valid;

        /// <summary>
        /// Compares the enemy by reference, not by value, and writes the cached class to the out
        /// value even on a miss, so callers should use it only when this returns true.
        /// </summary>
        internal bool TryGet(EnemyAI enemy, byte facts, out BlacksiteThreatClass threatClass)
        {
            threatClass = _class;
            return _valid && _contact == (object)enemy && _facts == facts;
        }

        internal void Store(EnemyAI enemy, in BlacksiteThreatClass threatClass, byte facts)
        {
            _contact = enemy;
            _class = threatClass;
            _facts = facts;
            _valid = true;
        }

        internal void Invalidate()
        {
            _contact = null;
            _class = default(BlacksiteThreatClass);
            _facts = 0;
            _valid = false;
        }
    }
}
