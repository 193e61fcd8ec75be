// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): its table of contract types.
using System.Collections.Generic;

namespace MoreShipUpgrades.Misc
{
    public static class CommandParser
    {
        // The contract types; a contract is synced by its index here.
        public static List<string> contracts = new List<string> { "Data", "Exterminator", "Extraction", "Exorcism", "Defusal" };

        public static bool TryGetContract(int index, out string contract)
        {
            contract = index >= 0 && index < contracts.Count ? contracts[index] : null;
            return contract != null;
        }
    }
}
