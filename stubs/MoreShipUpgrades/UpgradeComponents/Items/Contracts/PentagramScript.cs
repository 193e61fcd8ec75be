// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the exorcism contract's altar, which names a demon and takes that demon's ritual items one by one.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism
{
    public class PentagramScript : NetworkBehaviour
    {
        // Each demon and the items its ritual needs on the altar.
        public static Dictionary<string, string[]> DemonInstructions = new Dictionary<string, string[]>
        {
            { "Ashen Warden", new[] { "Candle", "Salt", "Bone" } },
            { "Hollow Choir", new[] { "Bell", "Candle", "Mirror" } },
            { "Drowned Saint", new[] { "Salt", "Rope", "Coin", "Bell" } },
        };

        public string demonName;
        // The ritual items still to place.
        public List<string> currentRitual = new List<string>();
        public bool ritualFailed;

        public override void OnNetworkSpawn()
        {
            if (IsServer) SyncAltarClientRpc(Random.Range(0, DemonInstructions.Count));
        }

        /// <summary>A player places an item on the altar: the ritual takes it, or fails on a wrong one.</summary>
        public void PlaceItem(string item)
        {
            if (ritualFailed || currentRitual.Count == 0) return;
            if (currentRitual.Contains(item)) SyncCurrentRitualClientRpc(item);
            else FailRitualClientRpc();
        }

        [ClientRpc]
        public void SyncAltarClientRpc(int index)
        {
            KeyValuePair<string, string[]> demon = DemonInstructions.ElementAt(index);
            demonName = demon.Key;
            currentRitual = new List<string>(demon.Value);
            ritualFailed = false;
        }

        [ClientRpc]
        public void SyncCurrentRitualClientRpc(string item)
        {
            currentRitual.Remove(item);
        }

        [ClientRpc]
        public void FailRitualClientRpc()
        {
            ritualFailed = true;
        }
    }
}
