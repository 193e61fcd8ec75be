// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): its plug-in, which binds its settings, offers its contract shop on the terminal and hooks the round.
using BepInEx;
using HarmonyLib;
using InteractiveTerminalAPI.UI;
using MoreShipUpgrades.Configuration;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.Patches;
using MoreShipUpgrades.UI.Application;

namespace MoreShipUpgrades
{
    [BepInPlugin(ModGUID, "Lategame Upgrades", "3.14.1")]
    [BepInDependency("WhiteSpike.InteractiveTerminalAPI")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.malco.lethalcompany.moreshipupgrades";

        private void Awake()
        {
            UpgradeBus.Instance = new UpgradeBus(new LategameConfiguration(Config));
            InteractiveTerminalManager.RegisterApplication<ContractApplication>("contracts");
            new Harmony(ModGUID).PatchAll(typeof(ContractRoundPatches));
            Logger.LogInfo("Contract shop registered on 'contracts'; contract manager and contract objects hooked to the round.");
        }
    }
}
