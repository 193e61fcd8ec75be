// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the data-retrieval contract's laptop, whose login session a player opens and leaves with or without the data.
using Unity.Netcode;

namespace MoreShipUpgrades.UpgradeComponents.Items.Contracts.DataRetrieval
{
    public class DataPCScript : NetworkBehaviour
    {
        public bool inUse;
        public bool dataRetrieved;

        /// <summary>A player sits down at the laptop: its login screen opens.</summary>
        public void Interact()
        {
            if (!inUse && !dataRetrieved) InitiateGameClientRpc();
        }

        /// <summary>The player leaves the laptop, <paramref name="succeeded"/> when the data was pulled off it.</summary>
        public void Leave(bool succeeded)
        {
            if (inUse) ExitGameClientRpc(succeeded);
        }

        [ClientRpc]
        public void InitiateGameClientRpc()
        {
            inUse = true;
        }

        [ClientRpc]
        public void ExitGameClientRpc(bool succeeded)
        {
            inUse = false;
            dataRetrieved |= succeeded;
        }
    }
}
