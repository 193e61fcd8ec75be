// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): its contract shop, an interactive terminal page that hands out a moon contract.
using InteractiveTerminalAPI.UI.Application;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.Misc;
using System.Linq;
using Random = UnityEngine.Random;

namespace MoreShipUpgrades.UI.Application
{
    public class ContractApplication : InteractiveTerminalApplication
    {
        public override void Initialization()
        {
            ContractManager manager = ContractManager.Instance;
            title = manager != null && manager.contractType != "None"
                ? "CONTRACTS\nCurrent contract: " + manager.contractType + " on " + manager.contractLevel
                : "CONTRACTS\nNo contract taken.";
            AddEntry("Contract on a random moon", PurchaseRandomMoonContract);
            AddEntry("Contract on the routed moon", PurchaseSpecifiedMoonContract);
        }

        internal void PurchaseRandomMoonContract()
        {
            SelectableLevel[] moons = StartOfRound.Instance != null
                ? StartOfRound.Instance.levels.Where(level => level != null && level.spawnEnemiesAndScrap).ToArray()
                : new SelectableLevel[0];
            if (moons.Length > 0) Assign(moons[Random.Range(0, moons.Length)]);
        }

        internal void PurchaseSpecifiedMoonContract()
        {
            Assign(StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null);
        }

        private static void Assign(SelectableLevel level)
        {
            ContractManager manager = ContractManager.Instance;
            if (level == null || manager == null) return;
            manager.SyncContractDetailsClientRpc(level.PlanetName, Random.Range(0, CommandParser.contracts.Count));
        }
    }
}
