namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteSightPolicy
    {
        // The visual sample cadence: ten samples per second, the verdict held
        // between samples.
        internal const float VisualTickSeconds = 0.1f;
        // The player's walk speed.
        internal const float PlayerWalkSpeed = 4.6f;
        // An enemy acquires a target within this range.
        internal const float VisionRange = 15.0f;
        // A held target releases only past this extra band.
        internal const float KeepRangeHysteresis = 1f;

        internal const float VisionKeepRange = VisionRange + KeepRangeHysteresis;
        // The eyes hold a target this long after the last raw sighting.
        internal const float VisualGraceSeconds = 0.35f;

        // The eyes sit this far below the top of the body.
        internal const float HeadHalfHeight = 0.15f;

        // The default player capsule's diameter.
        internal const float PlayerCapsuleDiameter = 0.8f;

        internal const float LinecastTolerance = 0.05f;
        internal const float StairRiserHeight = 0.3f;

        internal const float ShinSampleHeight = 0.35000002f;
        internal const float ChestSampleHeight = 1.2f;
        internal const float BodySampleSpacing = 0.85f;

        internal const string RayCamera = "camera";
        internal const string RayChest = "chest";
        internal const string RayShins = "shins";
        internal const string RayNone = "none";

        // Prediction bridges at most this long after the last visual observation.
        internal const float PredictionHorizonSeconds = 1f;

        internal static float EyeHeight(float bodyCenterY, float bodyHeight) =>
            bodyCenterY + bodyHeight / 2f - HeadHalfHeight;

        /// <summary>
        /// Example: a target at 15.5 m stays seen if it already was, but is not acquired from
        /// unseen.
        /// </summary>
        internal static bool InRange(float distance, bool wasVisible) =>
            distance <= (wasVisible ? VisionKeepRange : VisionRange);

        // Under weapon exclusion only the escort objective can still be seen.
        internal static bool BlindedByWeaponExclusion(bool weaponsExcluded, bool isEscortObjective) =>
            weaponsExcluded && !isEscortObjective;

        internal static bool Visible(bool rawSample, float lastRawTrueAt, float now) =>
            rawSample || HeldByGrace(rawSample, lastRawTrueAt, now);

        // Acquisition takes immediately, release waits out the published grace.
        internal static bool HeldByGrace(bool rawSample, float lastRawTrueAt, float now)
        {
            // Negative infinity means no sighting yet; a future timestamp gives a negative age and
            // is not held.
            if (rawSample || float.IsNegativeInfinity(lastRawTrueAt)) return false;
            float age = now - lastRawTrueAt;
            return age >= 0f && age <= VisualGraceSeconds;
        }

        internal static float PredictionElapsed(float now, float lastVisualAt)
        {
            float elapsed = now - lastVisualAt;
            // Clamped to [0, 1] s; a NaN elapsed time also gives 0.
            return !(elapsed > 0f) ? 0f : !(elapsed < PredictionHorizonSeconds) ? PredictionHorizonSeconds : elapsed;
        }
    }
}
