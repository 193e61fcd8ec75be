/*
 * Immutable set of six decal sizing values for one body region; BundyBloodSkeleton keeps one per
 * bone, and the BloodFX bridge copies the fields in this order into the plugin's profile.
 */
namespace TelviVia.Escalations.Bundy
{
    internal readonly struct BundyBloodProfile
    {
        internal readonly float Radius;
        internal readonly float MinWidth;
        internal readonly float MaxWidth;
        internal readonly float Depth;
        internal readonly float FrontMargin;
        internal readonly float HeavyScale;

        internal BundyBloodProfile(
            float radius,
            float minWidth,
            float maxWidth,
            float depth,
            float frontMargin,
            float heavyScale)
        {
            Radius = radius;
            MinWidth = minWidth;
            MaxWidth = maxWidth;
            Depth = depth;
            FrontMargin = frontMargin;
            HeavyScale = heavyScale;
        }
    }
}
