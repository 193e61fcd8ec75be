// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the defusal contract's device, which counts down and is defused by cutting its wires in order.
using System.Linq;
using MoreShipUpgrades.Managers;
using Unity.Netcode;
using UnityEngine;

namespace MoreShipUpgrades.UpgradeComponents.Items.Contracts.BombDefusal
{
    public class BombDefusalScript : NetworkBehaviour
    {
        private const int Wires = 3;

        // Seconds left before the device goes off.
        public float BombTimer = 300f;
        public bool defused;

        public override void OnNetworkSpawn()
        {
            if (!IsServer) return;
            string serial = "SN-" + Random.Range(100000, 1000000);
            int[] order = Enumerable.Range(0, Wires).OrderBy(_ => Random.value).ToArray();
            SyncBombDetailsClientRpc(serial, order);
        }

        private void Update()
        {
            if (defused) return;
            BombTimer -= Time.deltaTime;
            if (BombTimer <= 0f)
            {
                BombTimer = 0f;
                Detonate();
            }
        }

        /// <summary>A player cuts wire <paramref name="wire"/>.</summary>
        public void CutWire(int wire)
        {
            if (!defused && gameObject.activeSelf) BombStateChangeClientRpc(wire);
        }

        [ClientRpc]
        public void SyncBombDetailsClientRpc(string serial, int[] wireOrder)
        {
            ContractManager.Instance.SerialNumber = serial;
            ContractManager.Instance.bombOrder = wireOrder.ToList();
        }

        [ClientRpc]
        public void BombStateChangeClientRpc(int wire)
        {
            var order = ContractManager.Instance.bombOrder;
            if (order.Count > 0 && order[0] == wire)
            {
                order.RemoveAt(0);
                defused = order.Count == 0;
            }
            else
            {
                Detonate();
            }
        }

        private void Detonate()
        {
            gameObject.SetActive(false);
        }
    }
}
