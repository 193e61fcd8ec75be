// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the shared bus that holds its settings.
using MoreShipUpgrades.Configuration;

namespace MoreShipUpgrades.Managers
{
    public class UpgradeBus
    {
        internal UpgradeBus(LategameConfiguration configuration)
        {
            PluginConfiguration = configuration;
        }

        public static UpgradeBus Instance { get; internal set; }

        public LategameConfiguration PluginConfiguration { get; }
    }
}
