/*
 * A static front for UI theming and gameplay HUD signals that forwards its members to other static
 * holders. The one exception is ProtectedSlotResolver, which is a settable field stored here.
 * Theme reads and ThemeChanged go to UiThemeState, while the overhaul and preview flags and the
 * preview, commit and revert commands go to UiThemeCommands. GameplayUiVisibility and
 * GameplayHudMotion wrap their signal types in the same way.
 */
using System;
using UnityEngine;
using ZENRIRIX.Compatibility;
using TelviVia;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Experience.UITheme;

public static class UiTheme
{
    /// <summary>
    /// The add and remove accessors attach handlers straight to UiThemeState's event, so removal
    /// must pass the same delegate instance that was added.
    /// </summary>
    public static event Action<HudColorPreset>? ThemeChanged
    {
        add => UiThemeState.ThemeChanged += value;
        remove => UiThemeState.ThemeChanged -= value;
    }

    /// <summary>
    /// A public mutable field that is null until assigned; nothing in this class reads it.
    /// </summary>
    public static Func<int, bool>? ProtectedSlotResolver;

    /// <summary>
    /// Each of these getters reads the state holder afresh on every access, so nothing here can go
    /// stale.
    /// </summary>
    public static HudColorPreset CurrentPreset => UiThemeState.CurrentPreset;
    public static UiColorTheme CurrentTheme => UiThemeState.CurrentTheme;
    public static UiPalette Palette => UiThemeState.Palette;

    public static bool GreenMode => UiThemeState.GreenMode;
    public static bool BlueMode => UiThemeState.BlueMode;
    public static bool GlobalUiOverhaulEnabled => UiThemeCommands.GlobalUiOverhaulEnabled;
    public static bool HasPreview => UiThemeCommands.HasPreview;

    public static Color Accent => UiThemeState.Accent;
    public static Color Dim => UiThemeState.Dim;
    public static Color Faint => UiThemeState.Faint;
    public static Color Panel => UiThemeState.Panel;
    public static Color Backplate => UiThemeState.Backplate;
    public static Color Border => UiThemeState.Border;
    public static Color White => UiThemeState.White;
    public static Color Muted => UiThemeState.Muted;
    public static Color Warning => UiThemeState.Warning;
    public static Color Danger => UiThemeState.Danger;

    public static string AccentHex => UiThemeState.AccentHex;
    public static string DimHex => UiThemeState.DimHex;
    public static string WhiteHex => UiThemeState.WhiteHex;

    public static void Refresh() => UiThemeCommands.Refresh();
    /// <summary>
    /// These calls forward with no checks of their own, so any required order of preview, commit
    /// and revert is decided by UiThemeCommands.
    /// </summary>
    public static void PreviewPreset(HudColorPreset preset) => UiThemeCommands.PreviewPreset(preset);
    public static void CommitPreview() => UiThemeCommands.CommitPreview();
    public static void RevertPreview() => UiThemeCommands.RevertPreview();
    public static void CommitPreset(HudColorPreset preset) => UiThemeCommands.CommitPreset(preset);
}

public static class GameplayUiVisibility
{
    /// <summary>
    /// Built once for the class's lifetime; its warnings go through Plugin.Log only when that
    /// logger is non-null, and are dropped otherwise.
    /// </summary>
    private static readonly OptionalUnderPauseMenuSignal UnderPauseMenu = new(
        typeof(GameplayUiVisibilitySignal),
        message => Plugin.Log?.LogWarning(message));

    public static bool IsVisible => GameplayUiVisibilitySignal.IsVisible;
    public static bool IsVisibleUnderPauseMenu => UnderPauseMenu.IsVisible;

    public static event Action<bool>? VisibilityChanged
    {
        add => GameplayUiVisibilitySignal.Changed += value;
        remove => GameplayUiVisibilitySignal.Changed -= value;
    }

    public static event Action<bool>? UnderPauseMenuVisibilityChanged
    {
        // Subscription goes through the helper's Subscribe and Unsubscribe methods rather than a
        // plain event field.
        add => UnderPauseMenu.Subscribe(value);
        remove => UnderPauseMenu.Unsubscribe(value);
    }
}

public static class GameplayHudMotion
{
    /// <summary>
    /// Read from the signal on each access rather than cached.
    /// </summary>
    public static Vector2 CurrentOffset => GameplayHudMotionSignal.CurrentOffset;
    public static event Action<Vector2>? MotionSampled
    {
        add => GameplayHudMotionSignal.MotionSampled += value;
        remove => GameplayHudMotionSignal.MotionSampled -= value;
    }
    public static event Action? LayoutChanged
    {
        add => GameplayHudMotionSignal.LayoutChanged += value;
        remove => GameplayHudMotionSignal.LayoutChanged -= value;
    }
}
