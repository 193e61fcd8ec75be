// Stands in for the Interactive Terminal API plug-in (InteractiveTerminalAPI): its plug-in, which hooks the terminal's parser at load.
using BepInEx;
using HarmonyLib;
using InteractiveTerminalAPI.Patches.TerminalComponents;

namespace InteractiveTerminalAPI
{
    [BepInPlugin(ModGUID, "Interactive Terminal API", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "WhiteSpike.InteractiveTerminalAPI";

        private void Awake()
        {
            new Harmony(ModGUID).PatchAll(typeof(TerminalPatcher));
            Logger.LogInfo("Terminal parser hooked; interactive applications open on their command.");
        }
    }
}
