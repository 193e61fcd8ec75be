// Stands in for Wesley's Interior Tools (a small working replacement): an interior's optional objective - its entries, the props that count its steps and the reward case.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace WesleysInteriorTools.Features
{
    /// <summary>One objective an interior offers: its name and how many steps complete it.</summary>
    [Serializable]
    public class OptionalObjectiveEntry
    {
        public string Name;
        public int CompletionsRequired = 1;
        public int CompletionsAmount;
    }

    /// <summary>
    /// A prop of an objective, placed in the interior's tiles. Only the chosen objective's props stay active.
    /// With EnableObject on it is only switched on with its objective; otherwise each of its interact
    /// triggers counts one step the first time a player uses it.
    /// </summary>
    public class OptionalObjectivePrefab : MonoBehaviour
    {
        public string ObjectiveName;
        public bool EnableObject;

        private OptionalObjectiveController _controller;
        private readonly HashSet<InteractTrigger> _used = new HashSet<InteractTrigger>();

        internal void Bind(OptionalObjectiveController controller)
        {
            bool first = _controller == null;
            _controller = controller;
            if (!first || EnableObject) return;
            foreach (InteractTrigger trigger in GetComponentsInChildren<InteractTrigger>(true))
            {
                InteractTrigger used = trigger;
                trigger.onInteract.AddListener(player => Step(used));
            }
        }

        private void Step(InteractTrigger trigger)
        {
            if (!_used.Add(trigger)) return;
            trigger.interactable = false;
            _controller.IncreaseObjectiveCounterServerRpc();
        }
    }

    /// <summary>
    /// Holds the interior's objectives. Once spawned, the server gathers the objective props in the scene and
    /// picks one objective that has props; its steps count up through IncreaseObjectiveCounterServerRpc. A
    /// completed objective opens the reward case (TriggerCollider, InteractTrigger); opening it spawns one of
    /// the reward items at RewardSpawnTransform and closes the case.
    /// </summary>
    public class OptionalObjectiveController : NetworkBehaviour
    {
        public List<OptionalObjectiveEntry> ObjectiveEntries = new List<OptionalObjectiveEntry>();
        public List<OptionalObjectivePrefab> Prefabs = new List<OptionalObjectivePrefab>();
        public int CurrentEnabledObjective = -1;
        public bool ObjectivesSearched;
        public bool IsObjectiveCompleted;
        public bool RewardSpawned;
        public Collider TriggerCollider;
        public InteractTrigger InteractTrigger;
        public Transform RewardSpawnTransform;
        public Item RewardItemBad;
        public Item RewardItemMedium;
        public Item RewardItemGood;

        private OptionalObjectiveEntry Current =>
            CurrentEnabledObjective >= 0 && CurrentEnabledObjective < ObjectiveEntries.Count ? ObjectiveEntries[CurrentEnabledObjective] : null;

        public override void OnNetworkSpawn()
        {
            if (InteractTrigger != null) InteractTrigger.onInteract.AddListener(player => UpdateTriggerInteractServerRpc());
            SetCaseOpen(false);
            if (IsServer) SearchObjectives();
        }

        private void SearchObjectives()
        {
            Prefabs.Clear();
            Prefabs.AddRange(FindObjectsOfType<OptionalObjectivePrefab>(true));
            var candidates = new List<int>();
            for (int i = 0; i < ObjectiveEntries.Count; i++)
            {
                if (ObjectiveEntries[i] != null && Prefabs.Exists(p => !p.EnableObject && p.ObjectiveName == ObjectiveEntries[i].Name)) candidates.Add(i);
            }
            CurrentEnabledObjective = candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : -1;
            string chosen = Current?.Name;
            foreach (OptionalObjectivePrefab prefab in Prefabs)
            {
                prefab.Bind(this);
                prefab.gameObject.SetActive(chosen != null && prefab.ObjectiveName == chosen);
            }
            ObjectivesSearched = true;
        }

        [ServerRpc(RequireOwnership = false)]
        public void IncreaseObjectiveCounterServerRpc()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                SendToServer(__rpc_handler_1384129651);
                return;
            }
            OptionalObjectiveEntry entry = Current;
            if (!IsServer || entry == null || IsObjectiveCompleted) return;
            entry.CompletionsAmount++;
            if (entry.CompletionsAmount < entry.CompletionsRequired) return;
            IsObjectiveCompleted = true;
            SetCaseOpen(true);
        }

        [ServerRpc(RequireOwnership = false)]
        public void UpdateTriggerInteractServerRpc()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                SendToServer(__rpc_handler_2750386114);
                return;
            }
            if (!IsServer || !IsObjectiveCompleted || RewardSpawned) return;
            SetCaseOpen(false);
            SpawnReward();
        }

        private void SetCaseOpen(bool open)
        {
            if (TriggerCollider != null) TriggerCollider.enabled = open;
            if (InteractTrigger != null) InteractTrigger.interactable = open;
        }

        private void SpawnReward()
        {
            var items = new List<Item>();
            foreach (Item item in new[] { RewardItemBad, RewardItemMedium, RewardItemGood })
            {
                if (item != null && item.spawnPrefab != null) items.Add(item);
            }
            if (items.Count == 0 || RewardSpawnTransform == null) return;
            Item reward = items[UnityEngine.Random.Range(0, items.Count)];
            GameObject spawned = Instantiate(reward.spawnPrefab, RewardSpawnTransform.position, RewardSpawnTransform.rotation, RewardSpawnTransform);
            spawned.SetActive(true);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            if (grabbable != null)
            {
                grabbable.itemProperties = reward;
                grabbable.SetScrapValue(UnityEngine.Random.Range(reward.minValue, reward.maxValue + 1));
            }
            spawned.GetComponent<NetworkObject>()?.Spawn();
            RewardSpawned = true;
        }

        // A server RPC goes through its handler, as netcode delivers it; on the host the sender is the host.
        private void SendToServer(Action<NetworkBehaviour, FastBufferReader, __RpcParams> handler)
        {
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = NetworkManager.LocalClientId } } };
            handler(this, default, rpcParams);
        }

        private static void __rpc_handler_1384129651(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var controller = (OptionalObjectiveController)target;
            controller.__rpc_exec_stage = __RpcExecStage.Execute;
            controller.IncreaseObjectiveCounterServerRpc();
            controller.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_2750386114(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var controller = (OptionalObjectiveController)target;
            controller.__rpc_exec_stage = __RpcExecStage.Execute;
            controller.UpdateTriggerInteractServerRpc();
            controller.__rpc_exec_stage = __RpcExecStage.None;
        }
    }
}
