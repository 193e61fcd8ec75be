// Stands in for the LethalLib content-registration mod (LethalLib): its plug-in, so the loader finds the GUID that dependants name.
using BepInEx;

namespace LethalLib
{
    [BepInPlugin(ModGUID, "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "evaisa.lethallib";
    }
}
