using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Contracts.PestControl
{
    // A per-type free list: `Release` hands an item back for the next
    // `Acquire` to reuse, so the pool only grows to the peak number of
    // outstanding items. `Clear` abandons whatever is held.
    internal sealed class PestControlZapPool<T> where T : class
    {
        /// <summary>
        /// Used as a stack, so the last released item is the next one acquired.
        /// </summary>
        private readonly List<T> _free = new List<T>(4);
        private readonly Func<T> _factory;
        private readonly Action<T> _onAcquire;
        private readonly Action<T> _onRelease;

        internal PestControlZapPool(Func<T> factory, Action<T> onAcquire = null, Action<T> onRelease = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _onAcquire = onAcquire;
            _onRelease = onRelease;
        }

        internal int CreatedCount { get; private set; }
        internal int ActiveCount { get; private set; }

        internal T Acquire()
        {
            T item = null;
            int last = _free.Count - 1;
            if (last >= 0)
            {
                item = _free[last];
                _free.RemoveAt(last);
            }
            else
            {
                item = _factory();
                if (item == null)
                {
                    // A null from the factory is not counted as created or active.
                    return null;
                }
                CreatedCount++;
            }
            ActiveCount++;
            _onAcquire?.Invoke(item);
            return item;
        }

        internal void Release(T item)
        {
            if (item == null)
            {
                return;
            }
            // The release callback runs before the item is made available for reuse.
            _onRelease?.Invoke(item);
            _free.Add(item);
            // Guarded so an extra Release cannot push the count below zero.
            if (ActiveCount > 0)
            {
                ActiveCount--;
            }
        }

        internal void Clear()
        {
            // Items currently out are forgotten too; CreatedCount is kept.
            _free.Clear();
            ActiveCount = 0;
        }
    }

    // The beams of one zap, taken from a pool at `Begin` and handed back at
    // `End`. A previous run is ended before a new one begins.
    internal sealed class PestControlZapRun<T> where T : class
    {
        private readonly T[] _beams = new T[PestControlZapTimeline.BeamsPerZap];

        internal float StartTime { get; private set; }

        internal float Duration { get; private set; }

        internal bool IsRunning { get; private set; }

        internal int BeamCount => _beams.Length;

        internal T Beam(int index)
        {
            return _beams[index];
        }

        internal void Begin(PestControlZapPool<T> pool, float now, float duration)
        {
            // Ends any current run first so its beams go back to the pool before new ones are
            // taken.
            End(pool);
            StartTime = now;
            Duration = Math.Max(0f, duration);
            IsRunning = true;
            for (int i = 0; i < _beams.Length; i++)
            {
                // A slot may stay null if the factory returns null; End skips those.
                _beams[i] = pool.Acquire();
            }
        }

        // Per-frame maintenance: the run ends once the body is gone or the
        // beams' hold is over.
        internal bool Tick(PestControlZapPool<T> pool, float now, bool bodyGone)
        {
            if (!IsRunning)
            {
                return false;
            }
            // Time since the run began, so beams stop at exactly StartTime + Duration.
            if (bodyGone || !PestControlZapTimeline.BeamsVisible(now - StartTime, Duration))
            {
                End(pool);
                return false;
            }
            return true;
        }

        // Returns this run's beams to the pool. Safe to call repeatedly.
        internal void End(PestControlZapPool<T> pool)
        {
            for (int i = 0; i < _beams.Length; i++)
            {
                if (_beams[i] != null)
                {
                    pool.Release(_beams[i]);
                    _beams[i] = null;
                }
            }
            IsRunning = false;
        }
    }
}
