using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared;

// HUD behavior of the round end report: whether it hides the HUD. The value
// is owned by the core mod, so this projection keeps every read live.
internal static class ContractReportHudSetting
{
    /// <summary>
    /// Read from the core signal on every access and never cached.
    /// </summary>
    internal static bool HidesHud => TransitAndReportHudHideSignal.Hide;
}
