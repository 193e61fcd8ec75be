/*
 * Drives a single card opacity toward a per-mode target each frame: callers report wakes and
 * content changes, then call Step once per frame and read Alpha. Wake, ObserveContent and a mode
 * change inside Step all reset the shared last-wake time that the idle-fade target measures from.
 * A snap request set by Wake is consumed by the next Step. ContentKey turns the card's rows into
 * the key that ObserveContent compares, and the static helpers answer mode and belt-edge questions
 * without touching instance state.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The contract card's visibility: one <see cref="Alpha"/> that fades in and out according to the card mode, and
    /// that wakes on a mode change, an explicit wake, or a change in the card's content.
    /// </summary>
    internal sealed class ContractCardModeFade
    {
        internal const float IdleSeconds = 15f;
        internal const float FadeOutSeconds = 0.5f;
        internal const float FadeInSeconds = 0.25f;

        /// <summary>
        /// Starts at the enum default, so the first Step with a different mode counts as a wake.
        /// </summary>
        private ContractCardMode _mode;
        /// <summary>
        /// Negative infinity makes the idle test pass before any wake, so an idle-fading card
        /// starts heading for zero.
        /// </summary>
        private float _lastWake = float.NegativeInfinity;
        private bool _snap;
        private bool _contentSeeded;
        private long _content;

        internal float Alpha { get; private set; } = 1f;

        internal void Wake(float now, bool snap)
        {
            _lastWake = now;
            // The OR keeps a pending snap set even if a later non-snap wake arrives before Step
            // consumes it.
            _snap |= snap;
        }

        internal void ReseedContent()
        {
            _contentSeeded = false;
        }

        internal bool ObserveContent(long key, float now)
        {
            if (_contentSeeded && key == _content)
                return false;
            // The first key after construction or ReseedContent only seeds the stored key; only
            // later changes wake, and never with a snap.
            var wake = _contentSeeded;
            _contentSeeded = true;
            _content = key;
            if (wake)
                Wake(now, snap: false);
            return wake;
        }

        internal float Step(ContractCardMode mode, float now, float deltaTime)
        {
            if (mode != _mode)
            {
                _mode = mode;
                _lastWake = now;
            }

            var target = Target(mode, now);
            if (_snap)
            {
                _snap = false;
                Alpha = target;
            }
            else if (Alpha < target)
            {
                // Rates cover the full 0 to 1 range per fade time: with deltaTime 0.05 alpha rises
                // 0.2 per step here and falls 0.1 per step below, both clamped at the target.
                Alpha = Math.Min(target, Alpha + deltaTime / FadeInSeconds);
            }
            else if (Alpha > target)
            {
                Alpha = Math.Max(target, Alpha - deltaTime / FadeOutSeconds);
            }
            return Alpha;
        }

        internal static bool ReleasesFootprint(ContractCardMode mode)
        {
            return mode == ContractCardMode.Never;
        }

        internal static bool BeltWakes(ContractHudBeltEdges edges)
        {
            return (edges & (ContractHudBeltEdges.LineAdded | ContractHudBeltEdges.Advanced | ContractHudBeltEdges.Failed)) != 0;
        }

        /// <summary>
        /// A hash of the card's content: the contract, the row count, then each row's kind, signature length and text,
        /// complete and total counts, and state flags. Any change to these produces a different key.
        /// </summary>
        internal static long ContentKey(int contract, IReadOnlyList<MoonContractObjective> rows)
        {
            var count = rows != null ? rows.Count : 0;
            var key = Mix(Mix(KeyOffset, (uint)contract), (uint)count);
            for (var i = 0; i < count; i++)
            {
                var objective = rows[i];
                var signature = objective.SignatureKey;
                key = Mix(key, (uint)objective.Kind);
                key = Mix(key, (uint)signature.Length);
                for (var character = 0; character < signature.Length; character++)
                    key = Mix(key, signature[character]);
                key = Mix(key, (uint)objective.Complete);
                key = Mix(key, (uint)objective.Total);
                var flags = (uint)(objective.IsFailed ? 2 : objective.IsComplete ? 1 : 0);
                key = Mix(key, flags | (objective.Lethal ? 4u : 0u) | (objective.Lost ? 8u : 0u));
            }
            // The cast keeps the 64-bit pattern, so keys may be negative.
            return unchecked((long)key);
        }

        private static ulong Mix(ulong key, uint word)
        {
            return unchecked((key ^ word) * KeyPrime);
        }

        private float Target(ContractCardMode mode, float now)
        {
            switch (mode)
            {
                case ContractCardMode.Never:
                    return 0f;
                case ContractCardMode.FadeAfter15Seconds:
                    return now - _lastWake >= IdleSeconds ? 0f : 1f;
                default:
                    return 1f;
            }
        }

        private const ulong KeyOffset = 14695981039346656037UL;
        private const ulong KeyPrime = 1099511628211UL;
    }
}
