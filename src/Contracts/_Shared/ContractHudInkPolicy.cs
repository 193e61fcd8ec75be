using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    /// Each card chooses its own text ink. A clock card may borrow the vanilla
    /// clock palette, but only while a HUD theme application is active; other
    /// cards retain the fixed accent ink.
    internal static class ContractHudInkPolicy
    {
        internal static Color Resolve(Color? clock)
        {
            var accent = UiTheme.Accent;
            // The clock colour is used only while a HUD theme is active, and it always keeps the
            // accent's alpha.
            return clock != null && KeepsThemeInk
                ? new Color(clock.Value.r, clock.Value.g, clock.Value.b, accent.a)
                : accent;
        }

        internal static bool KeepsThemeInk =>
            UiThemeState.CurrentHudTheme != default;
    }
}
