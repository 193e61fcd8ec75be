/*
 * Rate-limits events for each (source, kind) pair. TryAccept refuses while an earlier accepted
 * event's interval is still running, and otherwise records now + interval as the next allowed
 * time.
 */
using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteEventCooldown
{
    private readonly Dictionary<long, float> _next = new();

    internal void Clear() => _next.Clear();

    internal bool TryAccept(int source, int kind, float now, float interval)
    {
        // Puts source in the high 32 bits and kind in the low 32 bits; the uint cast stops a
        // negative kind from sign-extending over the source bits, e.g. source 3, kind 1 gives
        // 0x0000000300000001.
        long key = (long)source << 32 | (uint)kind;
        if (_next.TryGetValue(key, out float until) && now < until)
            return false;
        // Expired entries are pruned only once the map holds more than 128 keys.
        if (_next.Count > 128)
        {
            List<long> expired = new();
            foreach (KeyValuePair<long, float> entry in _next)
            {
                if (entry.Value <= now)
                    expired.Add(entry.Key);
            }
            foreach (long stale in expired)
                _next.Remove(stale);
        }
        _next[key] = now + interval;
        return true;
    }
}
