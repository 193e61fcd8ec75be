// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): its settings, bound to its config file.
using BepInEx.Configuration;
using MoreShipUpgrades.Configuration.Contracts;

namespace MoreShipUpgrades.Configuration
{
    public class LategameConfiguration
    {
        internal LategameConfiguration(ConfigFile config)
        {
            ContractsConfiguration = new ContractsConfiguration(config);
        }

        public ContractsConfiguration ContractsConfiguration { get; }
    }
}

namespace MoreShipUpgrades.Configuration.Contracts
{
    public class ContractsConfiguration
    {
        internal ContractsConfiguration(ConfigFile config)
        {
            ExterminationConfiguration = new ExterminationContractConfiguration(config);
        }

        public ExterminationContractConfiguration ExterminationConfiguration { get; }
    }

    public class ExterminationContractConfiguration
    {
        internal ExterminationContractConfiguration(ConfigFile config)
        {
            AmountSpawns = config.Bind("Contracts: Extermination", "Hoarding bugs spawned", 20,
                "How many hoarding bugs the nest brings out when it is placed.");
        }

        public ConfigEntry<int> AmountSpawns { get; }
    }
}
