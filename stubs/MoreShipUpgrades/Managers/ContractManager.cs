// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the networked contract manager that holds the contract and places its object on the contract's moon.
using System;
using System.Collections.Generic;
using MoreShipUpgrades.Misc;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.BombDefusal;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.DataRetrieval;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exorcism;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exterminator;
using MoreShipUpgrades.UpgradeComponents.Items.Contracts.Extraction;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MoreShipUpgrades.Managers
{
    public class ContractManager : NetworkBehaviour
    {
        public static ContractManager Instance { get; private set; }

        public string contractLevel = "None";
        public string contractType = "None";
        public int lastContractIndex = -1;
        // The defusal device's wires still to cut, in the order they must be cut, and its serial.
        public List<int> bombOrder = new List<int>();
        public string SerialNumber;

        private NetworkObject contractObject;

        public override void OnNetworkSpawn()
        {
            Instance = this;
        }

        [ClientRpc]
        public void SyncContractDetailsClientRpc(string contractLvl, int contractIndex)
        {
            contractLevel = contractLvl;
            contractType = CommandParser.TryGetContract(contractIndex, out string type) ? type : "None";
            if (contractIndex >= 0) lastContractIndex = contractIndex;
        }

        /// <summary>
        /// The floor of <paramref name="level"/> is generated (server): the last round's contract object goes, and on
        /// the contract's moon the contract's object is placed in the facility.
        /// </summary>
        internal void PlaceContractObject(SelectableLevel level)
        {
            if (contractObject != null) contractObject.Despawn();
            contractObject = null;
            bombOrder.Clear();
            SerialNumber = null;
            if (level == null || !string.Equals(contractLevel, level.PlanetName, StringComparison.OrdinalIgnoreCase)) return;

            Type script;
            switch (contractType)
            {
                case "Data": script = typeof(DataPCScript); break;
                case "Exterminator": script = typeof(BugNestScript); break;
                case "Extraction": script = typeof(ExtractPlayerScript); break;
                case "Exorcism": script = typeof(PentagramScript); break;
                case "Defusal": script = typeof(BombDefusalScript); break;
                default: return;
            }

            var holder = new GameObject(script.Name);
            holder.transform.position = InsidePosition();
            contractObject = holder.AddComponent<NetworkObject>();
            holder.AddComponent(script);
            contractObject.Spawn();
        }

        private static Vector3 InsidePosition()
        {
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes != null && nodes.Length > 0)
            {
                GameObject node = nodes[Random.Range(0, nodes.Length)];
                if (node != null) return node.transform.position;
            }
            return RoundManager.FindMainEntrancePosition(true);
        }
    }
}
