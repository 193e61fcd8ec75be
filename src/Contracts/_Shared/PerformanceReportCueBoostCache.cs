using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TelviVia.Contracts._Shared;

// Holds the boosted copies a report cue plays instead of its source while the cue wears a boost.
//
// Each copy is built once against a source and then reused for every play at the same boost. A change
// of boost releases every copy. Keys are compared by reference identity.
//
// A source whose boosted copy could not be built is remembered and played as it stands, and reported
// once. A dead source is forgotten and played as it stands; a dead copy is rebuilt.
//
// Generic, with every engine operation behind a delegate, so the cache can be exercised without an engine.
internal sealed class PerformanceReportCueBoostCache<TClip> where TClip : class
{
    private readonly Func<TClip, float, TClip> _build;
    private readonly Action<TClip> _reportUnboostable;
    private readonly Func<TClip, bool> _isAlive;
    private readonly Action<TClip> _release;
    private readonly Predicate<TClip> _isDead;
    private readonly Dictionary<TClip, TClip> _copies = new Dictionary<TClip, TClip>(ReferenceComparer.Instance);
    private readonly HashSet<TClip> _unboostable = new HashSet<TClip>(ReferenceComparer.Instance);
    private readonly List<TClip> _deadSources = new List<TClip>();
    private float _boost = 1f;

    // The caller supplies the copy builder, the once-only unboostable report, a liveness probe and
    // the release of a copy.
    internal PerformanceReportCueBoostCache(
        Func<TClip, float, TClip> build, Action<TClip> reportUnboostable, Func<TClip, bool> isAlive, Action<TClip> release)
    {
        _build = build;
        _reportUnboostable = reportUnboostable;
        _isAlive = isAlive;
        _release = release;
        // Cached once so DropDeadSources can pass a predicate to RemoveWhere without allocating a
        // closure on every call.
        _isDead = clip => !_isAlive(clip);
    }

    // Returns the clip to play: the source itself at a boost of 1 or less, otherwise a boosted copy
    // cached for the boost in force.
    internal TClip Resolve(TClip source, float boost)
    {
        if (source == null) return null;

        // Below 1 is not a boost; such levels play the sources as they are.
        float normalizedBoost = boost > 1f ? boost : 1f;
        // Any change of level, including a drop to 1, releases all copies and clears the
        // unboostable set, so a source that failed at one boost is tried again at the next.
        if (normalizedBoost != _boost)
        {
            ReleaseAll();
            _boost = normalizedBoost;
        }

        // Checked after the boost update so a return to 1 still frees the copies built for the old
        // boost.
        if (normalizedBoost == 1f) return source;

        // A dead source is played as it stands and nothing is kept for it.
        if (!_isAlive(source))
        {
            Forget(source);
            return source;
        }

        if (_copies.TryGetValue(source, out TClip cached))
        {
            // A null or dead cached copy falls through to a rebuild instead of being returned.
            if (cached != null && _isAlive(cached)) return cached;

            // Destroyed copy: build a fresh one.
            _copies.Remove(source);
        }
        else if (_unboostable.Contains(source))
        {
            // A source that already failed to boost is not rebuilt and not reported again until
            // the boost changes.
            return source;
        }

        // Copies whose source has died go before the new one is built.
        DropDeadSources();

        // Dead keys are swept only on this build path; cache hits skip the sweep.
        cached = _build(source, normalizedBoost);
        if (cached == null || !_isAlive(cached))
        {
            // Remembered before reporting so the report fires once per source per boost.
            _unboostable.Add(source);
            _reportUnboostable(source);
            return source;
        }

        _copies[source] = cached;
        return cached;
    }

    private void ReleaseAll()
    {
        foreach (TClip copy in _copies.Values) ReleaseCopy(copy);
        _copies.Clear();
        _unboostable.Clear();
    }

    private void Forget(TClip source)
    {
        if (_copies.TryGetValue(source, out TClip copy))
        {
            ReleaseCopy(copy);
            _copies.Remove(source);
        }

        _unboostable.Remove(source);
    }

    private void DropDeadSources()
    {
        // Dead keys are gathered into a list first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (KeyValuePair<TClip, TClip> entry in _copies)
            if (!_isAlive(entry.Key)) _deadSources.Add(entry.Key);

        for (int i = 0; i < _deadSources.Count; i++) Forget(_deadSources[i]);
        _deadSources.Clear();

        _unboostable.RemoveWhere(_isDead);
    }

    private void ReleaseCopy(TClip copy)
    {
        // Null copies are never passed to the release delegate.
        if (copy != null) _release(copy);
    }

    // Reference identity, so keys never go through an overridden equality.
    private sealed class ReferenceComparer : IEqualityComparer<TClip>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();

        public bool Equals(TClip x, TClip y) => ReferenceEquals(x, y);

        public int GetHashCode(TClip obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
