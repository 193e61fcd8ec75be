// Stands in for the maker's Upgrades plug-in (ZENRIRIXUpgrades, a small working replacement): binds its progression settings and shows the round's XP bar after the game's level-up screen.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ZENRIRIXUpgrades
{
    [BepInPlugin("com.zenririx.upgrades", "ZENRIRIXUpgrades", "1.0.0")]
    public class ZENRIRIXUpgradesPlugin : BaseUnityPlugin
    {
        internal static ZENRIRIXUpgradesPlugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ProgressionApi.ContractRewardXp = Config.Bind("Progression", "Contract reward XP", true,
                "Award the XP that contract rewards grant.");
            ProgressionXpBarUi.HoldSeconds = Config.Bind("Progression", "XP bar seconds", 6f,
                "How long the round's XP bar stays on screen.");
            new Harmony("com.zenririx.upgrades").PatchAll(typeof(RoundXpPatch));
            ProgressionApi.TryListen();
        }
    }

    /// <summary>After the game's level-up screen, the round's XP goes to the XP bar and a new round log starts.</summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetPlayerLevel))]
    internal static class RoundXpPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance)
        {
            ProgressionXpBarUi.ShowRoundXp(__instance, ProgressionApi.CloseRound());
        }
    }
}
