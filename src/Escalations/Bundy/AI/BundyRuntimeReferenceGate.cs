/*
 * Throttles the re-resolving of runtime references. It resolves once after each Invalidate, and
 * while references are missing it retries at most once per interval after the last resolve. The
 * caller checks ShouldResolve and calls MarkResolved after resolving.
 */
namespace TelviVia.Escalations.Bundy.AI
{
    internal sealed class BundyRuntimeReferenceGate
    {
        internal const float MissRetryIntervalSeconds = 1f;

        private bool _invalidated = true;
        private bool _missing;
        private float _nextMissRetryAt;

        internal int ResolveCount { get; private set; }

        internal void Invalidate()
        {
            _invalidated = true;
        }

        internal bool ShouldResolve(bool allPresent, float now)
        {
            if (allPresent)
            {
                _missing = false;
                return _invalidated;
            }

            // The first miss after the references were present retries at once. Later misses wait,
            // so a resolve at 10 s that still misses gives its next retry at 11 s.
            bool retryMiss = _invalidated || !_missing || now >= _nextMissRetryAt;
            _missing = true;
            return retryMiss;
        }

        internal void MarkResolved(float now)
        {
            _invalidated = false;
            _nextMissRetryAt = now + MissRetryIntervalSeconds;
            ResolveCount++;
        }
    }
}
