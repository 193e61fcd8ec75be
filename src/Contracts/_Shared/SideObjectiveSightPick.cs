/*
 * Two helpers for the sight check. SideObjectiveSightDwell turns a per-check seen flag into a
 * sighting only after continuous view, and SideObjectiveSightPick keeps the two best candidate
 * groups offered during one check.
 */
namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// A sighting only counts once the objective has stayed in view for a short dwell.
    /// </summary>
    internal sealed class SideObjectiveSightDwell
    {
        internal const float DwellSeconds = 0.35f;

        /// <summary>
        /// Negative while the objective is out of view; otherwise the time at which it came into
        /// view.
        /// </summary>
        private float _seenSince = -1f;

        internal bool Observe(bool seen, float now)
        {
            if (!seen)
            {
                _seenSince = -1f;
                return false;
            }

            if (_seenSince < 0f)
            {
                _seenSince = now;
            }

            // With a 0.35 s dwell, checks that see it at 10.0, 10.2 and 10.4 return false, false,
            // then true. A single unseen check in between starts the count again.
            return now - _seenSince >= DwellSeconds;
        }

        internal void Reset()
        {
            _seenSince = -1f;
        }
    }

    /// <summary>
    /// Keeps the two best candidate groups for a sight check, best aligned first and nearer
    /// on a tie. Returns the slot an offer took, or -1.
    /// </summary>
    internal struct SideObjectiveSightPick
    {
        private float _firstAlignment;
        private float _firstSqrDistance;
        private float _secondAlignment;
        private float _secondSqrDistance;

        internal int Count { get; private set; }
        internal int FirstGroup { get; private set; }
        internal int SecondGroup { get; private set; }

        internal void Reset()
        {
            Count = 0;
            FirstGroup = 0;
            SecondGroup = 0;
        }

        internal int Offer(int group, float alignment, float sqrDistance, bool containsEye, float maxSqrDistance)
        {
            // Candidates that contain the eye, lie beyond range, or face away (alignment at or
            // below zero) never enter.
            if (containsEye || sqrDistance > maxSqrDistance || alignment <= 0f)
            {
                return -1;
            }

            // For example, group 3 at 0.9 takes slot 0. If group 5 at 0.95 then beats it, group 3
            // drops to slot 1 and 0 is returned.
            if (Count == 0 || Beats(alignment, sqrDistance, _firstAlignment, _firstSqrDistance))
            {
                if (Count > 0 && group != FirstGroup)
                {
                    // The old leader drops to second place.
                    SecondGroup = FirstGroup;
                    _secondAlignment = _firstAlignment;
                    _secondSqrDistance = _firstSqrDistance;
                    Count = 2;
                }
                else if (Count == 2 && group == SecondGroup)
                {
                    Count = 1;
                }

                FirstGroup = group;
                _firstAlignment = alignment;
                _firstSqrDistance = sqrDistance;
                if (Count == 0)
                {
                    Count = 1;
                }

                return 0;
            }

            // A group that already leads cannot also take the second slot.
            if (group == FirstGroup)
            {
                return -1;
            }

            if (Count == 1 || Beats(alignment, sqrDistance, _secondAlignment, _secondSqrDistance))
            {
                SecondGroup = group;
                _secondAlignment = alignment;
                _secondSqrDistance = sqrDistance;
                Count = 2;
                return 1;
            }

            return -1;
        }

        private static bool Beats(float alignment, float sqrDistance, float otherAlignment, float otherSqrDistance)
        {
            // Higher alignment wins. On an exact tie the nearer candidate wins, and a full tie
            // keeps the earlier one.
            return alignment > otherAlignment
                || (alignment == otherAlignment && sqrDistance < otherSqrDistance);
        }
    }
}
