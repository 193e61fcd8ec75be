using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

/// <summary>UI color scheme for the contract module. Colors come from the active UI
/// palette and the vanilla HUD clock, so contract text matches the mod's other UIs.</summary>
internal static class ContractUiTheme
{
    /// <summary>
    /// Stroke width used for symbols drawn on the contract HUD.
    /// </summary>
    internal const float HudSymbolThickness = 2f;
    /// <summary>
    /// Clock transform the cached frame was found under; a mismatch invalidates the cache.
    /// </summary>
    private static Transform _frameClock;
    private static Image _clockFrame;
    /// <summary>
    /// Unscaled time before which a missing frame is not searched for again, so a failed walk costs
    /// at most one pass per second.
    /// </summary>
    private static float _nextFrameProbe;

    /// <summary>The filled "DialogueBoxSimple" image framing the vanilla HUD clock, found by
    /// walking up from the clock number. Probed at most once per second while missing.</summary>
    internal static Image ClockFrame
    {
        get
        {
            HUDManager hud = HUDManager.Instance;
            Transform target = hud != null && hud.clockNumber != null
                ? hud.clockNumber.transform
                : null;

            // A different clock transform means a different hierarchy, so any cached lookup is wrong.
            if (target != _frameClock)
            {
                _frameClock = target;
                _clockFrame = null;
                // Fresh hierarchy: probe again right away.
                _nextFrameProbe = 0f;
            }
            // Probing runs only while the frame is unknown, so a found frame is returned without
            // walking the hierarchy again.
            if (_clockFrame == null && target != null
                && Time.unscaledTime >= _nextFrameProbe)
            {
                // Set before the walk, so a miss waits a full second, even when paused, since
                // unscaled time ignores the time scale.
                _nextFrameProbe = Time.unscaledTime + 1f;
                // The walk stops at the HUD container, so an image above it never counts as the
                // clock frame.
                for (Transform parent = target.parent; parent != null && parent != hud.HUDContainer; parent = parent.parent)
                {
                    Image candidate = parent.GetComponent<Image>();
                    // Sprite name and Filled type must both match; a plain sliced box with the
                    // same sprite is skipped.
                    if (candidate != null && candidate.sprite != null
                        && candidate.sprite.name == "DialogueBoxSimple"
                        && candidate.type == Image.Type.Filled)
                    {
                        _clockFrame = candidate;
                        break;
                    }
                }
            }
            return _clockFrame;
        }
    }

    /// <summary>Pinned-HUD frame color: follows the HUD skin. Classic keeps the accent;
    /// any other HUD skin takes the hue of the vanilla clock frame, keeping the accent's
    /// alpha. Falls back to the accent while that frame cannot be found.</summary>
    internal static Color HudFrame
    {
        get
        {
            if (UiThemeState.CurrentHudTheme == HudTheme.Classic)
            {
                return HudAccent;
            }
            // May trigger a hierarchy probe, so reading this every frame is still limited by the
            // one-second throttle.
            Image clockFrame = ClockFrame;
            if (clockFrame != null)
            {
                Color hue = clockFrame.color;
                // Only the hue is borrowed; alpha stays the accent's so frame translucency follows
                // the palette.
                hue.a = HudAccent.a;
                return hue;
            }
            return HudAccent;
        }
    }

    /// <summary>Active palette (what the config-file theme selects).</summary>
    internal static UiColorTheme CurrentTheme => UiTheme.CurrentTheme;

    /// <summary>HUD ink: resolved by ContractHudInkPolicy from the vanilla clock-number
    /// color when the policy keeps the theme ink and the clock exists.</summary>
    internal static Color HudAccent
    {
        get
        {
            // When the policy drops theme ink, the clock colour is never read and Resolve receives
            // null.
            HUDManager hud = ContractHudInkPolicy.KeepsThemeInk
                ? HUDManager.Instance
                : null;
            return ContractHudInkPolicy.Resolve(
                hud != null && hud.clockNumber != null
                    ? hud.clockNumber.color
                    : (Color?)null);
        }
    }
    /// <summary>Accent as #RRGGBBAA for rich-text color tokens.</summary>
    internal static string HudAccentHex => "#" + ColorUtility.ToHtmlStringRGBA(HudAccent);
    /// <summary>Quiet secondary line: the palette's dim shade.</summary>
    internal static Color AccentDim => UiTheme.Palette.Dim;
    /// <summary>Divider / frame lines.</summary>
    internal static Color Border => UiTheme.Palette.Border;
    /// <summary>Contract legend white.</summary>
    internal static Color White => UiTheme.Palette.White;
    /// <summary>
    /// Muted legend shade from the active palette.
    /// </summary>
    internal static Color Muted => UiTheme.Palette.Muted;
    /// <summary>Contract legend yellow.</summary>
    internal static Color Warning => UiTheme.Palette.Warning;
    /// <summary>Contract legend red.</summary>
    internal static Color Danger => UiTheme.Palette.Danger;

    // #RRGGBBAA of the same colors, for interpolated rich-text strings.
    internal static string AccentHex => UiTheme.Palette.AccentHex;
    internal static string DimHex => UiTheme.Palette.DimHex;
    internal static string WhiteHex => UiTheme.Palette.WhiteHex;
    internal static string WarningHex => UiTheme.Palette.WarningHex;
    internal static string DangerHex => UiTheme.Palette.DangerHex;

    /// <summary>White at the dim-line alpha, so a translucent palette dims it too.</summary>
    internal static string DimWhiteHex =>
        "#" + ColorUtility.ToHtmlStringRGBA(UiPalette.WithAlpha(White, AccentDim.a));

    // HUD stack inks: accent, white, dim, dim white and danger.
    internal static ContractHudStackInks StackInks() =>
        new(HudAccentHex, WhiteHex, DimHex, DimWhiteHex, DangerHex);

    /// <summary>HUD card look, via the shared ContractHudSkinPolicy.</summary>
    internal static ContractHudCardLook CardLook => ContractHudSkinPolicy.CardLook;

    /// <summary>HUD render role -> its color.</summary>
    internal static Color Role(ContractHudColorRole role) => role switch
    {
        ContractHudColorRole.HudFrame => HudFrame,
        ContractHudColorRole.AccentDim => AccentDim,
        ContractHudColorRole.Warning => Warning,
        ContractHudColorRole.Danger => Danger,
        _ => HudAccent,
    };

    /// <summary>Same mapping for hand-assembled rich text: #RRGGBBAA for tokens.</summary>
    internal static string RoleHex(ContractHudColorRole role) => role switch
    {
        ContractHudColorRole.AccentDim => DimHex,
        ContractHudColorRole.Warning => WarningHex,
        ContractHudColorRole.Danger => DangerHex,
        ContractHudColorRole.HudFrame => "#" + ColorUtility.ToHtmlStringRGBA(HudFrame),
        _ => HudAccentHex,
    };
}
