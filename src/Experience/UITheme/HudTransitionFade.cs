namespace TelviVia.Experience.UITheme;

/// <summary>
/// Shared length of the HUD hide and show fades, so every suppression fades at the same pace.
/// </summary>
internal static class HudTransitionFade
{
    internal const float Seconds = 0.25f;
}
