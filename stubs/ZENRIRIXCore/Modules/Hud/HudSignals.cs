// Stands in for the ZENRIRIXCore shared library: HUD signals other modules read (gameplay UI visibility, HUD motion, the transit/report hide setting) and the presentation seams modules plug into.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Hud
{
    /// <summary>
    /// Whether the gameplay UI is visible. The legacy channel hides with the pause menu; the
    /// under-pause channel stays independent of it and can be read through a live probe.
    /// </summary>
    public static class GameplayUiVisibilitySignal
    {
        private static bool _underPauseMenu = true;
        private static Func<bool> _underPauseMenuProbe;

        public static bool IsVisible { get; private set; } = true;

        public static event Action<bool> Changed;

        public static event Action<bool> UnderPauseMenuChanged;

        public static bool IsVisibleUnderPauseMenu
        {
            get
            {
                Func<bool> probe = _underPauseMenuProbe;
                if (probe == null) return _underPauseMenu;
                try
                {
                    return probe();
                }
                catch (Exception)
                {
                    return _underPauseMenu;
                }
            }
        }

        /// <summary>A probe read on every query in place of the last published value; null removes it.</summary>
        public static void InstallUnderPauseMenuLiveProbe(Func<bool> probe)
        {
            _underPauseMenuProbe = probe;
        }

        /// <summary>Publishes the under-pause visibility; listeners hear only real changes.</summary>
        public static void SetUnderPauseMenu(bool visible)
        {
            if (visible == _underPauseMenu) return;
            _underPauseMenu = visible;
            UnderPauseMenuChanged?.Invoke(visible);
        }
    }

    /// <summary>The HUD's sampled motion offset and layout changes.</summary>
    public static class GameplayHudMotionSignal
    {
        public static Vector2 CurrentOffset { get; private set; }

        public static event Action<Vector2> MotionSampled;

        public static event Action LayoutChanged;
    }

    /// <summary>Whether the HUD hides during ship transit and the round-end report.</summary>
    public static class TransitAndReportHudHideSignal
    {
        internal static ConfigEntry<bool> Setting;

        /// <summary>The library's setting as it stands (off until the library has started).</summary>
        public static bool Hide => Setting != null && Setting.Value;
    }

    /// <summary>Hooks other modules fill so the HUD module can reach them by delegate rather than by reference.</summary>
    public static class UiPresentationSeams
    {
        /// <summary>True while a round-end presentation owns the screen.</summary>
        public static Func<bool> RoundEndPresentationActiveProbe;

        /// <summary>Themes the performance report once it is built.</summary>
        public static Action<HUDManager> PerformanceReportApplicator;

        /// <summary>Restyles the rest of the endgame screen after the report is applied.</summary>
        public static Action<HUDManager> PerformanceReportRestyle;

        /// <summary>Yields the resolver that says which inventory slots are protected.</summary>
        public static Func<Func<int, bool>> ProtectedSlotResolverSource;
    }

    /// <summary>One dropdown row on the shared HUD settings page.</summary>
    public sealed class HudSettingsDropdown
    {
        public HudSettingsDropdown(string id, string label, string description, IReadOnlyList<string> options, int defaultIndex,
            Func<int> getIndex, Action<int> setIndex, Action<int> previewIndex)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Label = label ?? string.Empty;
            Description = description ?? string.Empty;
            Options = options ?? Array.Empty<string>();
            DefaultIndex = defaultIndex;
            GetIndex = getIndex ?? throw new ArgumentNullException(nameof(getIndex));
            SetIndex = setIndex ?? throw new ArgumentNullException(nameof(setIndex));
            PreviewIndex = previewIndex;
        }

        public string Id { get; }
        public string Label { get; }
        public string Description { get; }
        public IReadOnlyList<string> Options { get; }
        public int DefaultIndex { get; }
        public Func<int> GetIndex { get; }
        public Action<int> SetIndex { get; }
        /// <summary>Called while an option is hovered; null when the row has no preview.</summary>
        public Action<int> PreviewIndex { get; }

        /// <summary>The HUD themes under which the row shows; null shows it under every theme.</summary>
        public HudTheme[] VisibleForThemes { get; set; }

        /// <summary>Whether the row hides while an immersive HUD mode is on.</summary>
        public bool YieldsToImmersive { get; set; }
    }

    /// <summary>The HUD settings page a UI module registers as a capability.</summary>
    public interface IHudSettingsHost
    {
        void Register(string section, HudSettingsDropdown row);
    }
}
