// Stands in for the Interactive Terminal API plug-in (InteractiveTerminalAPI): its parser hook, which opens a registered application when its command is typed.
using HarmonyLib;
using InteractiveTerminalAPI.UI;

namespace InteractiveTerminalAPI.Patches.TerminalComponents
{
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalPatcher
    {
        [HarmonyPostfix]
        private static void CustomParser(ref Terminal __instance, ref TerminalNode __result)
        {
            string text = __instance.screenText != null ? __instance.screenText.text : null;
            int count = __instance.textAdded;
            if (text == null || count <= 0 || count > text.Length) return;
            TerminalNode page = InteractiveTerminalManager.Open(__instance, text.Substring(text.Length - count).Trim());
            if (page != null) __result = page;
        }
    }
}
