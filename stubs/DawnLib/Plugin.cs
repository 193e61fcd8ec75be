// Stands in for the DawnLib content mod (DawnLib): its plug-in, so the loader finds the GUID that dependants name, and its hook that registers the game's moons.
using BepInEx;
using HarmonyLib;

namespace Dawn
{
    [BepInPlugin(PLUGIN_GUID, "DawnLib", "1.0.0")]
    public class DawnPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.github.teamxiaolan.dawnlib";

        private void Awake()
        {
            new Harmony(PLUGIN_GUID).Patch(AccessTools.Method(typeof(Terminal), "Start"),
                postfix: new HarmonyMethod(typeof(DawnPlugin), nameof(AfterTerminalStart)));
        }

        // Once the terminal has started, the game's moons and their routes are known.
        private static void AfterTerminalStart(Terminal __instance) => DawnMoonRegistry.RegisterGameMoons(__instance);
    }
}
