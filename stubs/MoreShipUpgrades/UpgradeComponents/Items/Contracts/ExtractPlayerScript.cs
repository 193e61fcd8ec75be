// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the extraction contract's injured scavenger, carried back to the ship once a player has treated it.
namespace MoreShipUpgrades.UpgradeComponents.Items.Contracts.Extraction
{
    public class ExtractPlayerScript : GrabbableObject
    {
        private void Awake()
        {
            itemProperties = UnityEngine.ScriptableObject.CreateInstance<Item>();
            itemProperties.itemName = "Scavenger";
            grabbable = false;
            // Taken with the interact key as the game's items are: a collider on the Props layer.
            gameObject.layer = UnityEngine.LayerMask.NameToLayer("Props");
            propColliders = new UnityEngine.Collider[] { gameObject.AddComponent<UnityEngine.BoxCollider>() };
        }

        /// <summary>A player treats the scavenger with a medkit; from then on it can be carried.</summary>
        public void Treat()
        {
            if (!grabbable) HealScavClientRpc();
        }

        [Unity.Netcode.ClientRpc]
        public void HealScavClientRpc()
        {
            grabbable = true;
        }
    }
}
