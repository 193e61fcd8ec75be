/*
 * Maps each Bundy audio cue to how far its noise carries: door cues carry no range, throw, hit and
 * chainsaw cues get the loud range, and any other cue is loud only when vocal.
 */
namespace TelviVia.Escalations.Bundy
{
    internal static class BundyAudioNoiseRules
    {
        internal const float LoudRangeMeters = 18f;
        internal const float DefaultRangeMeters = 8f;

        internal static float NoiseRange(BundyAudioCue cue, bool isVocal)
        {
            switch (cue)
            {
                case BundyAudioCue.DoorKick:
                case BundyAudioCue.DoorBreakaway:
                case BundyAudioCue.DoorLand:
                    return 0f;
                case BundyAudioCue.Throw:
                case BundyAudioCue.ChainsawBasicAttack:
                case BundyAudioCue.ChainsawFinisherDamage:
                case BundyAudioCue.ChainsawRev:
                case BundyAudioCue.ChainsawWallImpact:
                case BundyAudioCue.PlayerHit:
                case BundyAudioCue.ChainsawPullStart:
                    return LoudRangeMeters;
                default:
                    // Example: an unlisted cue gives 18 when isVocal is true and 8 otherwise.
                    return isVocal ? LoudRangeMeters : DefaultRangeMeters;
            }
        }
    }
}
