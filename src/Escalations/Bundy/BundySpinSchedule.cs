/*
 * Builds the timing for each revolution of a multi-revolution spin attack that plays on one
 * animation clip. The first revolution plays from time zero. Each later revolution re-enters the
 * clip at the loop entry point and starts one second after the one before, from 2.0333 s. The last
 * revolution runs to the exit time instead of the loop takeover time. ActionSeconds totals the
 * schedule, and AdvancesDuring says in which revolutions the spin moves forward.
 */
using System;

namespace TelviVia.Escalations.Bundy
{
    internal readonly struct BundySpinRevolution
    {
        internal BundySpinRevolution(int number, int total, float startSeconds, float entryOffsetSeconds,
            float blendSeconds, float impactSeconds, float windowStartSeconds, float windowEndSeconds,
            float endSeconds, float recoverSeconds)
        {
            Number = number;
            Total = total;
            StartSeconds = startSeconds;
            EntryOffsetSeconds = entryOffsetSeconds;
            BlendSeconds = blendSeconds;
            ImpactSeconds = impactSeconds;
            WindowStartSeconds = windowStartSeconds;
            WindowEndSeconds = windowEndSeconds;
            EndSeconds = endSeconds;
            RecoverSeconds = recoverSeconds;
        }

        internal int Number { get; }
        internal int Total { get; }
        internal bool IsLast => Number == Total;

        internal float StartSeconds { get; }
        internal float EntryOffsetSeconds { get; }
        internal float BlendSeconds { get; }
        internal float ImpactSeconds { get; }
        internal float WindowStartSeconds { get; }
        internal float WindowEndSeconds { get; }
        internal float EndSeconds { get; }
        internal float RecoverSeconds { get; }
    }

    internal static class BundySpinSchedule
    {
        internal const float ClipSeconds = 3.1F;
        internal const float ExitSeconds = 2.9F;
        internal const float ContactSeconds = 1.55F;
        internal const float LoopEntrySeconds = 1.0333333F;
        internal const float LoopTakeoverSeconds = 2.0333333F;
        internal const float LoopBlendSeconds = 0.3F;

        internal static BundySpinRevolution Revolution(int number, int total,
            float activeLeadSeconds, float activeTrailSeconds)
        {
            // Bad inputs are clamped: total to at least 1, and number to 1..total.
            total = Math.Max(1, total);
            number = Math.Min(Math.Max(1, number), total);
            bool last = number == total;
            // With total = 3 and number = 2: entry = 1.0333, start = 2.0333, end = 2.0333 - 1.0333
            // = 1.0, and impact = 1.55 - 1.0333 = 0.5167. Times after start are measured from the
            // entry point in the clip.
            float entry = number == 1 ? 0F : LoopEntrySeconds;
            float end = (last ? ExitSeconds : LoopTakeoverSeconds) - entry;
            float start = number == 1 ? 0F : LoopTakeoverSeconds + ((number - 2) * 1F);
            float impact = ContactSeconds - entry;
            return new BundySpinRevolution(
                number,
                total,
                start,
                entry,
                number == 1 ? 0F : LoopBlendSeconds,
                impact,
                Math.Max(0F, impact - activeLeadSeconds),
                Math.Max(impact, impact + activeTrailSeconds),
                end,
                ExitSeconds - entry);
        }

        /// <summary>
        /// The total is the last revolution's start plus its length: 2.9 s for one revolution, and
        /// 3.0333 + (2.9 - 1.0333) = 4.9 s for three.
        /// </summary>
        internal static float ActionSeconds(int total)
        {
            BundySpinRevolution final = Revolution(total, total, 0F, 0F);
            return final.StartSeconds + final.EndSeconds;
        }

        /// <summary>
        /// A single revolution never advances. The first revolution advances only after its impact
        /// is resolved. Middle revolutions always advance. The last one advances only until its
        /// impact is resolved.
        /// </summary>
        internal static bool AdvancesDuring(int number, int total, bool impactResolved)
        {
            if (total <= 1)
                return false;
            if (number <= 1)
                return impactResolved;
            return number < total || !impactResolved;
        }
    }
}
