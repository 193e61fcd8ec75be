using TelviVia.Experience.UITheme;
using UnityEngine;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

// The report's inks. Every entry reads the preset at call time, so a preset changed in config shows
// up the next time the report is drawn.
internal static class PerformanceReportInks
{
    // The game's own orange, #FF3200.
    internal static readonly Color Stock = new Color(1f, 0.19607843f, 0f, 1f);

    // Under the stock preset the tinted inks collapse onto the game's orange; otherwise the theme decides.
    internal static bool UsesStockInk => UiTheme.CurrentPreset == HudColorPreset.GameOrange;

    /// <summary>
    /// Accent, Dim and Muted collapse to the stock orange under the stock preset; Danger, Panel and
    /// White always follow the theme.
    /// </summary>
    internal static Color Accent => UsesStockInk ? Stock : UiTheme.Accent;

    internal static Color Dim => UsesStockInk ? Stock : UiTheme.Dim;

    internal static Color Muted => UsesStockInk ? Stock : UiTheme.Muted;

    internal static Color Danger => UiTheme.Danger;

    internal static Color Panel => UiTheme.Panel;

    internal static Color White => UiTheme.White;

    // Title labels: the game's orange for a non-prefab label under the stock preset, otherwise white.
    internal static Color Title(bool prefab)
    {
        if (!prefab && UsesStockInk) return Stock;
        return UiTheme.White;
    }

    /// <summary>
    /// Prefab notes always take the theme accent, even under the stock preset.
    /// </summary>
    internal static Color Note(bool prefab) => prefab ? UiTheme.Accent : Accent;

    // A value's ink by its valence.
    internal static Color Value(ReportValence valence)
    {
        switch (valence)
        {
            case ReportValence.Lead: return White;
            case ReportValence.Benefit: return Accent;
            case ReportValence.Penalty: return Danger;
            // Any valence not listed falls back to the muted ink.
            default: return Muted;
        }
    }
}
