// Stands in for the ZENRIRIXCore shared library: the shared UI colour theme, its presets and palettes, and the commands that preview and commit them.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Hud
{
    public enum HudColorPreset
    {
        /// <summary>The game's own orange HUD colours.</summary>
        GameOrange,
        DefaultGreen,
        DefaultBlue,
    }

    /// <summary>The HUD layout theme; Vanilla is the game's own.</summary>
    public enum HudTheme
    {
        Vanilla,
        Classic,
    }

    /// <summary>The colours of one preset.</summary>
    public sealed class UiPalette
    {
        public UiPalette(Color accent, Color dim, Color faint, Color panel, Color backplate, Color border,
            Color white, Color muted, Color warning, Color danger)
        {
            Accent = accent;
            Dim = dim;
            Faint = faint;
            Panel = panel;
            Backplate = backplate;
            Border = border;
            White = white;
            Muted = muted;
            Warning = warning;
            Danger = danger;
        }

        public Color Accent { get; }
        public Color Dim { get; }
        public Color Faint { get; }
        public Color Panel { get; }
        public Color Backplate { get; }
        public Color Border { get; }
        public Color White { get; }
        public Color Muted { get; }
        public Color Warning { get; }
        public Color Danger { get; }

        /// <summary>#RRGGBBAA forms of the colours, for rich-text tags.</summary>
        public string AccentHex => Hex(Accent);
        public string DimHex => Hex(Dim);
        public string WhiteHex => Hex(White);
        public string WarningHex => Hex(Warning);
        public string DangerHex => Hex(Danger);

        public static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGBA(color);

        /// <summary>A palette built around one accent hue: dim and faint are the accent at lower alpha.</summary>
        internal static UiPalette Around(Color accent)
        {
            return new UiPalette(
                accent,
                WithAlpha(accent, 0.6f),
                WithAlpha(accent, 0.25f),
                new Color(0f, 0f, 0f, 0.75f),
                new Color(0f, 0f, 0f, 0.9f),
                WithAlpha(accent, 0.8f),
                new Color(1f, 1f, 1f, 1f),
                new Color(0.6f, 0.6f, 0.6f, 1f),
                new Color(1f, 0.8f, 0.2f, 1f),
                new Color(1f, 0.2f, 0.15f, 1f));
        }
    }

    /// <summary>A preset with its palette.</summary>
    public sealed class UiColorTheme
    {
        internal UiColorTheme(HudColorPreset preset, UiPalette palette)
        {
            Preset = preset;
            Palette = palette;
        }

        public HudColorPreset Preset { get; }

        public UiPalette Palette { get; }
    }

    /// <summary>The theme in force (a preview while one is open) and its colours.</summary>
    public static class UiThemeState
    {
        private static readonly UiColorTheme Orange = new UiColorTheme(HudColorPreset.GameOrange, UiPalette.Around(new Color(1f, 0.4f, 0.1f, 1f)));
        private static readonly UiColorTheme Green = new UiColorTheme(HudColorPreset.DefaultGreen, UiPalette.Around(new Color(0.2f, 1f, 0.35f, 1f)));
        private static readonly UiColorTheme Blue = new UiColorTheme(HudColorPreset.DefaultBlue, UiPalette.Around(new Color(0.3f, 0.65f, 1f, 1f)));

        private static HudColorPreset _preset = HudColorPreset.GameOrange;

        /// <summary>Raised with the preset whenever the theme in force changes or is refreshed.</summary>
        public static event Action<HudColorPreset> ThemeChanged;

        public static HudColorPreset CurrentPreset => _preset;

        public static HudTheme CurrentHudTheme => HudTheme.Vanilla;

        public static UiColorTheme CurrentTheme => ThemeOf(_preset);

        public static UiPalette Palette => CurrentTheme.Palette;

        public static bool GreenMode => _preset == HudColorPreset.DefaultGreen;

        public static bool BlueMode => _preset == HudColorPreset.DefaultBlue;

        public static Color Accent => Palette.Accent;
        public static Color Dim => Palette.Dim;
        public static Color Faint => Palette.Faint;
        public static Color Panel => Palette.Panel;
        public static Color Backplate => Palette.Backplate;
        public static Color Border => Palette.Border;
        public static Color White => Palette.White;
        public static Color Muted => Palette.Muted;
        public static Color Warning => Palette.Warning;
        public static Color Danger => Palette.Danger;

        public static string AccentHex => Palette.AccentHex;
        public static string DimHex => Palette.DimHex;
        public static string WhiteHex => Palette.WhiteHex;

        internal static void Apply(HudColorPreset preset, bool announceUnchanged)
        {
            if (preset == _preset && !announceUnchanged) return;
            _preset = preset;
            ThemeChanged?.Invoke(preset);
        }

        private static UiColorTheme ThemeOf(HudColorPreset preset)
        {
            switch (preset)
            {
                case HudColorPreset.DefaultGreen:
                    return Green;
                case HudColorPreset.DefaultBlue:
                    return Blue;
                default:
                    return Orange;
            }
        }
    }

    public static class UiThemeCommands
    {
        private const string UiPluginGuid = "com.zenririx.ui";

        private static bool _hasPreview;
        private static HudColorPreset _committed = HudColorPreset.GameOrange;

        /// <summary>Whether the shared UI overhaul plug-in is loaded.</summary>
        public static bool GlobalUiOverhaulEnabled => Chainloader.PluginInfos.ContainsKey(UiPluginGuid);

        public static bool HasPreview => _hasPreview;

        /// <summary>Announces the theme in force again, so listeners restyle.</summary>
        public static void Refresh()
        {
            UiThemeState.Apply(UiThemeState.CurrentPreset, true);
        }

        /// <summary>Shows a preset until the preview is committed or reverted.</summary>
        public static void PreviewPreset(HudColorPreset preset)
        {
            if (!_hasPreview) _committed = UiThemeState.CurrentPreset;
            _hasPreview = true;
            UiThemeState.Apply(preset, false);
        }

        public static void CommitPreview()
        {
            if (!_hasPreview) return;
            _hasPreview = false;
            _committed = UiThemeState.CurrentPreset;
        }

        public static void RevertPreview()
        {
            if (!_hasPreview) return;
            _hasPreview = false;
            UiThemeState.Apply(_committed, false);
        }

        /// <summary>Applies a preset directly, ending any preview.</summary>
        public static void CommitPreset(HudColorPreset preset)
        {
            _hasPreview = false;
            _committed = preset;
            UiThemeState.Apply(preset, false);
        }
    }
}
