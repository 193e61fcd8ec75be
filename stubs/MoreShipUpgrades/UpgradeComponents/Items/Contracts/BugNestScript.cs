// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): the extermination contract's nest, which brings out its hoarding bugs and can be destroyed.
using MoreShipUpgrades.Managers;
using Unity.Netcode;
using UnityEngine;

namespace MoreShipUpgrades.UpgradeComponents.Items.Contracts.Exterminator
{
    public class BugNestScript : NetworkBehaviour
    {
        public override void OnNetworkSpawn()
        {
            SelectableLevel level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            if (!IsServer || level == null || RoundManager.Instance == null) return;
            SpawnableEnemyWithRarity bug = level.Enemies.Find(enemy => enemy?.enemyType != null && enemy.enemyType.enemyName == "Hoarding bug");
            if (bug == null) return;
            int amount = UpgradeBus.Instance.PluginConfiguration.ContractsConfiguration.ExterminationConfiguration.AmountSpawns.Value;
            for (int i = 0; i < amount; i++)
                RoundManager.Instance.SpawnEnemyGameObject(transform.position, Random.Range(0f, 360f), -1, bug.enemyType);
        }

        /// <summary>A player destroys the nest.</summary>
        public void DestroyNest()
        {
            if (gameObject.activeSelf) DisableNestClientRpc();
        }

        [ClientRpc]
        public void DisableNestClientRpc()
        {
            gameObject.SetActive(false);
        }
    }
}
