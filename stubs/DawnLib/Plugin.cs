// Stands in for the DawnLib content mod (DawnLib): its plug-in, so the loader finds the GUID that dependants name.
using BepInEx;

namespace Dawn
{
    [BepInPlugin(PLUGIN_GUID, "DawnLib", "1.0.0")]
    public class DawnPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.github.teamxiaolan.dawnlib";
    }
}
