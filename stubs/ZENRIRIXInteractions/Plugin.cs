// Stands in for the maker's Interactions plug-in (ZENRIRIXInteractions, a small working replacement): its plug-in, which brings the interactions runtime up.
using BepInEx;
using BepInEx.Logging;

namespace ZENRIRIXInteractions
{
    [BepInPlugin("com.zenririx.interactions", "ZENRIRIXInteractions", "1.0.0")]
    public class ZENRIRIXInteractionsPlugin : BaseUnityPlugin
    {
        internal static ZENRIRIXInteractionsPlugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
        }
    }
}
