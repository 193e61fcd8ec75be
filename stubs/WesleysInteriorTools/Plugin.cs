// Stands in for Wesley's Interior Tools (a small working replacement): its plug-in, so the loader lists the GUID that interiors and dependants look up.
using BepInEx;

namespace WesleysInteriorTools
{
    [BepInPlugin("MagicWesley.WesleysInteriorTools", "WesleysInteriorTools", "1.0.3")]
    public class WesleysInteriorToolsPlugin : BaseUnityPlugin
    {
    }
}
