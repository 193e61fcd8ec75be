/*
 * Builds and registers, at most once, a hidden network prefab that carries a NetworkObject and the
 * incinerator controller, then spawns and despawns copies of it on the server. TrySpawn calls
 * Register itself before instantiating. Each spawned copy is made visible, spawned through
 * Netcode, and only then initialized with the scrap value and target percent. TryDespawn undoes a
 * spawn only on the server and only for an object that is currently spawned.
 */
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>Network-only prefab that gives every client its authored incinerator geometry.</summary>
internal static class WasteDisposalIncineratorRegistry
{
    private const string PrefabName = "LGU_WasteDisposalIncinerator";
    /// <summary>
    /// Set before the first attempt, so a failed registration is never retried and later calls
    /// return false.
    /// </summary>
    private static bool _registrationAttempted;

    internal static GameObject Prefab { get; private set; }
    internal static bool Registered { get; private set; }

    internal static bool Register()
    {
        if (Registered && Prefab != null)
        {
            return true;
        }

        if (_registrationAttempted)
        {
            return Prefab != null;
        }

        // Set outside the try block so that a throwing attempt still counts as made.
        _registrationAttempted = true;
        try
        {
            var root = ContractAssetLoader.CreateHiddenPrefabRoot(PrefabName);
            ContractItemPrefabBuilder.AddNetworkObject(root, "WasteDisposal", PrefabName);
            root.AddComponent<WasteDisposalIncineratorController>();

            Prefab = root;
            // Registration comes before the Registered flag is set, so a throw here leaves
            // Registered false and the catch block clears Prefab.
            DawnLibCompat.RegisterNetworkPrefab(Prefab);
            Registered = true;
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.WasteDisposal] Registered the art-free incinerator network prefab.");
            ContractAssetLoader.LogRegisteredPrefab("[MoonContracts.WasteDisposal]", Prefab, logComponentDetails: true);
            return true;
        }
        catch (System.Exception exception)
        {
            ContractsBootstrap.Log?.LogError($"[MoonContracts.WasteDisposal] Failed to register incinerator prefab: {exception}");
            if (Prefab != null)
            {
                Object.DestroyImmediate(Prefab);
            }

            Prefab = null;
            return false;
        }
    }

    /// <summary>
    /// Returns null on clients, when there is no NetworkManager, or when registration fails.
    /// </summary>
    internal static WasteDisposalIncineratorController TrySpawn(
        Vector3 position,
        Quaternion rotation,
        int moonScrapValue,
        float targetPercent)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || !Register() || Prefab == null)
        {
            return null;
        }

        GameObject instance;
        NetworkObject networkObject;
        WasteDisposalIncineratorController controller;
        using (new MoonContractTimingScope("WasteDisposal.Landing.IncineratorInstantiate"))
        {
            // The prefab template is intentionally hidden and must not inherit that state into live clones.
            instance = Object.Instantiate(Prefab, position, rotation);
            instance.name = "LGU_WasteDisposalIncinerator_Spawned";
            instance.hideFlags = HideFlags.None;
            instance.SetActive(true);
            networkObject = instance.GetComponent<NetworkObject>();
            controller = instance.GetComponent<WasteDisposalIncineratorController>();
        }

        if (networkObject == null || controller == null)
        {
            // A local-only instance would preserve ownership but is invisible to clients and can abort contract settlement.
            ContractsBootstrap.Log?.LogError("[MoonContracts.WasteDisposal] Incinerator prefab is missing its NetworkObject or controller; it would exist on the host only. Aborting spawn.");
            Object.Destroy(instance);
            return null;
        }

        using (new MoonContractTimingScope("WasteDisposal.Landing.IncineratorNetworkSpawn"))
        {
            // Spawn runs before ServerInitialize so the controller is already networked when its
            // values are set.
            networkObject.Spawn();
            controller.ServerInitialize(moonScrapValue, targetPercent);
        }
        return controller;
    }

    /// <summary>
    /// Returns false off the server, for a null controller, or for an object that is not spawned;
    /// otherwise it despawns the object and returns true.
    /// </summary>
    internal static bool TryDespawn(WasteDisposalIncineratorController controller)
    {
        if (controller == null || NetworkManager.Singleton?.IsServer != true)
        {
            return false;
        }

        var networkObject = controller.NetworkObject;
        if (networkObject == null || !networkObject.IsSpawned)
        {
            return false;
        }

        networkObject.Despawn();
        return true;
    }
}
