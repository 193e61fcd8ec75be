/*
 * Keeps the scrap values the server assigns to items consistent on every client, through one
 * server-spawned network object that is created again at the start of each round. The server
 * records each published value as an entry keyed by the item's network object id and stamps it
 * with a rising revision. It then applies the value locally and broadcasts it. Clients store the
 * entry and apply it once the item resolves on their side, retrying each frame until it does.
 * Clients whose copy spawns ask the server to replay its live entries, and entries whose items
 * despawn are retired on both sides.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;

namespace TelviVia.Contracts._Shared;

// Connected clients can receive object NetVars much later than the host's
// single StartOfRound.StartGame setup pass.

internal sealed class ContractScrapValueSync : NetworkBehaviour
{
    private static GameObject _prefab;
    private static ContractScrapValueSync _instance;
    /// <summary>
    /// Keyed by NetworkObjectId and cleared on despawn, so each round's instance starts empty; on
    /// the server, revisions come from _revision, which only grows.
    /// </summary>
    private readonly Dictionary<ulong, Entry> _entries = new();
    private ulong _revision;

    internal static void Register()
    {
        // A second call keeps the first prefab and does nothing else.
        if (_prefab != null) return;
        _prefab = ContractAssetLoader.CreateHiddenPrefabRoot("ContractScrapValueSync");
        var identity = _prefab.AddComponent<NetworkObject>();
        identity.SynchronizeTransform = false;
        identity.DontDestroyWithOwner = true;
        ContractAssetLoader.AssignStableNetworkHash(identity, "Contracts", "ScrapValueSync");
        _prefab.AddComponent<ContractScrapValueSync>();
        DawnLibCompat.RegisterNetworkPrefab(_prefab);
    }

    /// <summary>
    /// True only on the server after the instance has spawned, because _instance is set in
    /// OnNetworkSpawn and not when Instantiate runs.
    /// </summary>
    internal static bool Ready => _instance != null && _instance.IsServer && _instance.IsSpawned;

    internal static void BeginRoundServer()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer ||
            _prefab == null) return;
        // Despawning the previous round's instance clears its entries through OnNetworkDespawn
        // before the new one spawns.
        if (_instance != null && _instance.IsSpawned)
            _instance.NetworkObject.Despawn();
        var instance = UnityEngine.Object.Instantiate(_prefab);
        instance.hideFlags = HideFlags.None;
        instance.SetActive(true);
        instance.GetComponent<NetworkObject>().Spawn();
    }

    internal static bool PublishServer(GrabbableObject item, int value, bool addToLevelTotal)
    {
        if (!Ready || item == null || item.NetworkObject == null ||
            !item.NetworkObject.IsSpawned ||
            (addToLevelTotal && RoundManager.Instance == null))
        {
            ContractsBootstrap.Log?.LogError(
                "[Contracts.ScrapValue] Cannot publish without the round owner and a spawned item.");
            return false;
        }

        ulong id = item.NetworkObjectId;
        // A live entry for the same item is not sent again; the call instead reports whether the
        // requested value and level flag already match, so publishing 40 over a stored 40 returns
        // true and 50 returns false, changing nothing. A retired entry, or a different item under
        // the same id, is replaced.
        if (_instance._entries.TryGetValue(id, out Entry existing) &&
            existing.Item == item && !existing.Retired)
        {
            return existing.Value == value && existing.CountInLevel == addToLevelTotal;
        }

        // Negative values are stored as 0, so publishing -5 publishes 0.
        var entry = new Entry
        {
            Reference = new NetworkObjectReference(item.NetworkObject),
            Item = item,
            Revision = ++_instance._revision,
            Value = Mathf.Max(0, value),
            CountInLevel = addToLevelTotal
        };
        _instance._entries[id] = entry;
        // The server applies its own copy here because PublishClientRpc returns early on the
        // server.
        Apply(entry);
        _instance.PublishClientRpc(entry.Reference, entry.Revision, entry.Value, entry.CountInLevel);
        return true;
    }

    public override void OnNetworkSpawn()
    {
        _instance = this;
        // Only clients ask for a replay, since the server already holds every entry.
        if (!IsServer) RequestReplayServerRpc();
    }

    public override void OnNetworkDespawn()
    {
        _entries.Clear();
        if (_instance == this) _instance = null;
        base.OnNetworkDespawn();
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestReplayServerRpc(ServerRpcParams rpcParams = default)
    {
        var target = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = new[] { rpcParams.Receive.SenderClientId }
            }
        };
        foreach (Entry entry in _entries.Values)
        {
            // Skips retired entries and items that have since despawned, so the requesting client
            // gets only values still in play.
            if (entry.Retired || entry.Item == null ||
                !entry.Item.NetworkObject.IsSpawned) continue;
            PublishClientRpc(
                entry.Reference, entry.Revision, entry.Value, entry.CountInLevel, target);
        }
    }

    [ClientRpc]
    private void PublishClientRpc(
        NetworkObjectReference reference,
        ulong revision,
        int value,
        bool countInLevel,
        ClientRpcParams target = default)
    {
        // The host also receives client RPCs and has already applied the value in PublishServer.
        if (IsServer) return;
        ulong id = reference.NetworkObjectId;

        // Drops duplicates and stale messages: a replay carrying revision 3 is ignored once
        // revision 3 or higher is stored.
        if (_entries.TryGetValue(id, out Entry existing) &&
            existing.Revision >= revision) return;
        var entry = new Entry
        {
            Reference = reference,
            Revision = revision,
            Value = value,
            CountInLevel = countInLevel
        };
        _entries[id] = entry;
        // TryApply leaves the entry unapplied if the item has not yet spawned locally, and
        // LateUpdate keeps retrying it.
        TryApply(entry);
    }

    [ClientRpc]
    private void RetireClientRpc(ulong id, ulong revision)
    {
        if (IsServer) return;
        // A retire marker only replaces an entry with an equal or older revision, so a newer
        // publish that arrived first survives; the marker then blocks any later publish whose
        // revision is not above its own.
        if (!_entries.TryGetValue(id, out Entry existing) ||
            existing.Revision <= revision)
            _entries[id] = new Entry
            {
                Revision = revision,
                Retired = true
            };
    }

    private void LateUpdate()
    {
        if (!IsSpawned) return;
        foreach (KeyValuePair<ulong, Entry> pair in _entries)
        {
            Entry entry = pair.Value;
            if (entry.Retired) continue;
            // The server retires entries whose item is gone and tells clients, passing the entry's
            // revision so they can order the retirement against publishes.
            if (IsServer)
            {
                if (entry.Item == null || !entry.Item.NetworkObject.IsSpawned)
                {
                    entry.Retired = true;
                    RetireClientRpc(pair.Key, entry.Revision);
                }
            }
            else if (!entry.Applied)
            {
                TryApply(entry);
            }
            else if (entry.Item == null || !entry.Item.NetworkObject.IsSpawned)
            {
                // Retired entries stay in the dictionary until despawn and only stop further work.
                entry.Retired = true;
            }
        }
    }

    private static void TryApply(Entry entry)
    {
        // Returns quietly while the referenced object is not spawned on this peer.
        if (!entry.Reference.TryGet(out NetworkObject obj)) return;
        entry.Item = obj.GetComponent<GrabbableObject>();
        if (entry.Item != null) Apply(entry);
    }

    private static void Apply(Entry entry)
    {
        // Applied makes this one-shot, so the level total never grows twice for one entry. When
        // the level total is needed but RoundManager is missing, the entry stays unapplied and a
        // client retries it next frame.
        if (entry.Applied || (entry.CountInLevel && RoundManager.Instance == null))
            return;
        entry.Item.SetScrapValue(entry.Value);
        if (entry.CountInLevel)
            RoundManager.Instance.totalScrapValueInLevel += entry.Value;
        entry.Applied = true;
    }

    /// <summary>
    /// Per-item state; on clients Item stays null until TryApply resolves Reference.
    /// </summary>
    private sealed class Entry
    {
        internal NetworkObjectReference Reference;
        internal GrabbableObject Item;
        internal ulong Revision;
        internal int Value;
        internal bool CountInLevel;
        internal bool Applied;
        internal bool Retired;
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class Lifecycle
    {
        /// <summary>
        /// Runs before StartGame on every peer, and BeginRoundServer returns at once when not on
        /// the server.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(StartOfRound.StartGame))]
        static void StartGamePrefix() => BeginRoundServer();
    }

}
