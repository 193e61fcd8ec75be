using System;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// The swing's pure timing and the single pending hit it comes to. The
    /// hit is held back until the contact moment and handed over once, so at
    /// most one pending hit can exist at a time.
    /// </summary>
    internal sealed class CongregantAttackWindow
    {
        internal const int KnifeInwardIndex = 0;
        internal const int KnifeOutwardIndex = 1;

        // Contact moment and total length of each knife swing, in seconds.
        internal const float KnifeInwardContactSeconds = 1.2f;
        internal const float KnifeInwardDurationSeconds = 2.2f;
        internal const float KnifeOutwardContactSeconds = 0.8333f;
        internal const float KnifeOutwardDurationSeconds = 2.0333f;

        // The hit only counts in front of the cultist, not all around.
        internal const float FrontArcMinDot = 0.0f;

        private bool _pending;
        private ulong _target;
        private float _contactAt;
        private float _endsAt = float.NegativeInfinity;

        /// <summary>
        /// Any index other than the outward one reads as inward, so an unknown index gets the
        /// inward timing.
        /// </summary>
        internal static float ContactSeconds(int attackIndex)
        {
            return attackIndex == KnifeOutwardIndex ? KnifeOutwardContactSeconds : KnifeInwardContactSeconds;
        }

        internal static float DurationSeconds(int attackIndex)
        {
            return attackIndex == KnifeOutwardIndex ? KnifeOutwardDurationSeconds : KnifeInwardDurationSeconds;
        }

        /// <summary>
        /// Inward gives 1.2 / 2.2 ≈ 0.545 of the swing; outward gives 0.8333 / 2.0333 ≈ 0.41.
        /// </summary>
        internal static float ContactNormalizedTime(int attackIndex)
        {
            return ContactSeconds(attackIndex) / DurationSeconds(attackIndex);
        }

        /// <summary>
        /// The swing alternates, so any index that is not inward is followed by inward.
        /// </summary>
        internal static int NextAttackIndex(int previous)
        {
            return previous == KnifeInwardIndex ? KnifeOutwardIndex : KnifeInwardIndex;
        }

        /// <summary>
        /// A reach test in the cultist's own frame: the offset lies within the
        /// attack range and in the front 180 degrees.
        /// </summary>
        internal static bool IsInReach(float offsetX, float offsetY, float offsetZ, float forwardX, float forwardZ, float range)
        {
            // A range that is zero, negative or NaN reaches nothing. Squared lengths are compared,
            // so no root is taken for targets out of range.
            if (!(range > 0f) || (offsetX * offsetX) + (offsetY * offsetY) + (offsetZ * offsetZ) > range * range)
            {
                return false;
            }

            float horizontal = (float)Math.Sqrt((offsetX * offsetX) + (offsetZ * offsetZ));
            float facing = (float)Math.Sqrt((forwardX * forwardX) + (forwardZ * forwardZ));
            // A target straight above or below, or a facing with no horizontal part, has no usable
            // direction and counts as in front.
            if (horizontal < 0.001f || facing < 0.001f)
            {
                return true;
            }

            return ((offsetX * forwardX) + (offsetZ * forwardZ)) / (horizontal * facing) >= FrontArcMinDot;
        }

        internal void Begin(ulong targetClientId, float startTime, float contactSeconds, float durationSeconds)
        {
            // A negative duration becomes zero and the contact moment is clamped into [0,
            // duration]. A swing of 0.5 s with contact at 1.2 s therefore lands its hit at 0.5 s.
            float duration = Math.Max(0f, durationSeconds);
            _target = targetClientId;
            _contactAt = startTime + Math.Max(0f, Math.Min(contactSeconds, duration));
            // Starting a new swing replaces any hit that is still pending.
            _endsAt = startTime + duration;
            _pending = true;
        }

        internal bool IsSwinging(float now)
        {
            // The end time starts at negative infinity, so a window that has never begun, or has
            // been cancelled, is never swinging.
            return now < _endsAt;
        }

        internal void Cancel()
        {
            _pending = false;
            _target = 0;
            _endsAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Hands over the armed hit once. False before the contact moment,
        /// while nothing pends, and on every call after the first.
        /// </summary>
        internal bool TryConsume(float now, out ulong target)
        {
            target = 0;
            // When now is NaN, the comparison is false and the hit is handed over.
            if (!_pending || now < _contactAt)
            {
                return false;
            }

            target = _target;
            _pending = false;
            _target = 0;
            return true;
        }
    }
}
