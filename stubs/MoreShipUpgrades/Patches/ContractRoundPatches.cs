// Stands in for the Lategame Upgrades plug-in (MoreShipUpgrades): its round hooks, the contract manager spawned with the lobby and the contract object placed once the floor is generated.
using HarmonyLib;
using MoreShipUpgrades.Managers;
using Unity.Netcode;
using UnityEngine;

namespace MoreShipUpgrades.Patches
{
    [HarmonyPatch]
    internal static class ContractRoundPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void SpawnContractManager(StartOfRound __instance)
        {
            if (!__instance.IsServer || ContractManager.Instance != null) return;
            var holder = new GameObject("ContractManager");
            Object.DontDestroyOnLoad(holder);
            NetworkObject networkObject = holder.AddComponent<NetworkObject>();
            holder.AddComponent<ContractManager>();
            networkObject.Spawn();
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        [HarmonyPostfix]
        private static void PlaceContractObject(RoundManager __instance)
        {
            ContractManager manager = ContractManager.Instance;
            if (manager != null && __instance.IsServer && StartOfRound.Instance != null)
                manager.PlaceContractObject(StartOfRound.Instance.currentLevel);
        }
    }
}
