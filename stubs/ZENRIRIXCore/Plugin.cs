// Stands in for the ZENRIRIXCore shared library: its plug-in, so the loader finds the GUID and version that dependants name, and the library's own settings.
using BepInEx;
using ZENRIRIXCore.Modules.Hud;

namespace ZENRIRIXCore
{
    [BepInPlugin("com.zenririx.core", "ZENRIRIXCore", "1.0.16")]
    public class ZENRIRIXCorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            TransitAndReportHudHideSignal.Setting = Config.Bind("HUD", "Hide HUD During Transit And Report", true,
                "Whether the HUD hides during ship transit and the round-end report.");
        }
    }
}
