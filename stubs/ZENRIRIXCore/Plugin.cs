// Stands in for the ZENRIRIXCore shared library: its plug-in, so the loader finds the GUID and version that dependants name.
using BepInEx;

namespace ZENRIRIXCore
{
    [BepInPlugin("com.zenririx.core", "ZENRIRIXCore", "1.0.16")]
    public class ZENRIRIXCorePlugin : BaseUnityPlugin
    {
    }
}
