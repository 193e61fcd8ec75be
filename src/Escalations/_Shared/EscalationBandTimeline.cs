namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// The escalation band's timeline in seconds since Play: the strip fades and slides in, decodes its
    /// text, holds, collapses onto the alert belt from 3 s, is crossed by the scanner sweep, fades out
    /// and is idle from 3.95 s (the parked time).
    /// </summary>
    internal static class EscalationBandTimeline
    {
        private const float FadeInEnd = 0.12f;
        private const float SlideEnd = 0.35f;
        // Share of the strip's own width it starts off to the side.
        private const float SlideDistance = 0.3f;
        private const float RuleSettleEnd = 0.5f;
        private const float RuleStartGain = 1.8f;
        private const float DecodeStart = 0.1f;
        private const float DecodeEnd = 1.1f;
        private const float VignetteRiseEnd = 0.25f;
        private const float VignetteHoldEnd = 2.4f;
        private const float CollapseStart = 3f;
        private const float CollapseEnd = 3.45f;
        private const float TextFadeEnd = 3.2f;
        private const float SweepEnd = 3.85f;
        private const float End = 3.95f;

        internal static bool IsIdle(float t) => t >= End;

        /// <summary>Peak alpha of the danger vignette by tone: a calm notice darkens nothing.</summary>
        internal static float VignetteAlpha(float t, EscalationAnnouncementTone tone)
        {
            var peak = tone == EscalationAnnouncementTone.Lethal ? 0.4f : 0f;
            if (t < VignetteRiseEnd)
            {
                return peak * Clamp01(t / VignetteRiseEnd);
            }
            return peak * (1f - Clamp01((t - VignetteHoldEnd) / (CollapseStart - VignetteHoldEnd)));
        }

        /// <summary>Sideways offset as a share of the strip's width, easing out to zero.</summary>
        internal static float SlideOffset(float t)
        {
            var remaining = 1f - Clamp01(t / SlideEnd);
            return SlideDistance * remaining * remaining * remaining;
        }

        internal static float CollapseProgress(float t) => Smooth((t - CollapseStart) / (CollapseEnd - CollapseStart));

        /// <summary>The rules and backing turn from the tone's colour to the HUD accent as the strip collapses.</summary>
        internal static float AccentBlend(float t) => CollapseProgress(t);

        /// <summary>The rules open bright and settle to their plain colour.</summary>
        internal static float RuleBrightness(float t) => 1f + (RuleStartGain - 1f) * (1f - Clamp01(t / RuleSettleEnd));

        /// <summary>
        /// True when a flash time lies in (previousT, t]: the strip's arrival at 0 and its landing on the
        /// belt when the collapse ends.
        /// </summary>
        internal static bool FlashFrame(float previousT, float t) =>
            Crosses(previousT, t, 0f) || Crosses(previousT, t, CollapseEnd);

        internal static float BandAlpha(float t) => Clamp01(t / FadeInEnd) * (1f - Clamp01((t - SweepEnd) / (End - SweepEnd)));

        /// <summary>The text fades in with the strip and out early in the collapse.</summary>
        internal static float TextAlpha(float t) => Clamp01(t / FadeInEnd) * (1f - Clamp01((t - CollapseStart) / (TextFadeEnd - CollapseStart)));

        internal static bool SweepActive(float t) => t >= CollapseEnd && t < SweepEnd;

        internal static float SweepProgress(float t) => Clamp01((t - CollapseEnd) / (SweepEnd - CollapseEnd));

        internal static float DecodeProgress(float t) => Clamp01((t - DecodeStart) / (DecodeEnd - DecodeStart));

        private static bool Crosses(float previousT, float t, float at) => previousT < at && t >= at;

        private static float Smooth(float x)
        {
            x = Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;
    }

    /// <summary>
    /// The text decode: every character of the target shows as a scrambled glyph until it resolves,
    /// left to right, as the timeline's decode progress runs; whitespace stays in place so the fitted
    /// line breaks hold.
    /// </summary>
    internal static class EscalationBandDecode
    {
        private const float ScramblesPerSecond = 24f;
        private const string Glyphs = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789#%&*+=?/";

        internal static int ScrambleFrame(float t) => UnityEngine.Mathf.FloorToInt(t * ScramblesPerSecond);

        internal static int ResolvedCount(int length, float t)
        {
            var resolved = (int)(length * EscalationBandTimeline.DecodeProgress(t));
            return resolved < 0 ? 0 : resolved > length ? length : resolved;
        }

        /// <summary>
        /// Writes the decoded frame of target into buffer (at least target.Length long) and returns the
        /// number of characters written.
        /// </summary>
        internal static int Write(string target, float t, int frame, char[] buffer)
        {
            if (string.IsNullOrEmpty(target))
            {
                return 0;
            }
            var resolved = ResolvedCount(target.Length, t);
            for (var i = 0; i < target.Length; i++)
            {
                var c = target[i];
                buffer[i] = i < resolved || char.IsWhiteSpace(c) ? c : Glyphs[Scramble(i, frame)];
            }
            return target.Length;
        }

        private static int Scramble(int index, int frame)
        {
            unchecked
            {
                var hash = (index * 73856093) ^ (frame * 19349663);
                hash ^= hash >> 13;
                return (int)((uint)hash % (uint)Glyphs.Length);
            }
        }
    }
}
