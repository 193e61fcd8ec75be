/*
 * Builds a hidden trap prefab once, registers it as a network prefab, and spawns or despawns trap
 * instances on the server. Register remembers its first attempt, so later calls report whether a
 * prefab exists instead of retrying. TrySpawn calls Register on demand, copies the prefab at the
 * placement's center and yaw, hands the controller its sizes and lever pose before spawning, then
 * logs the outcome. TryDespawn acts only on the server and only on an object that is still
 * spawned.
 */
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// Registers the Pest Control trap's runtime-only network prefab and spawns one per placement.
/// </summary>
internal static class PestControlTrapRegistry
{
    private const string PrefabName = "LGU_PestControlTrap";

    /// <summary>
    /// Set on failure too, so a failed registration is never retried and later calls return false
    /// because Prefab was cleared.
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
        // Reached after an earlier attempt whose prefab is gone or was never kept, so this reports
        // that outcome without building again.
        if (_registrationAttempted)
        {
            return Prefab != null;
        }
        _registrationAttempted = true;

        try
        {
            var root = ContractAssetLoader.CreateHiddenPrefabRoot(PrefabName);
            ContractItemPrefabBuilder.AddNetworkObject(root, "PestControl", PrefabName);
            root.AddComponent<PestControlTrapController>();

            Prefab = root;
            DawnLibCompat.RegisterNetworkPrefab(Prefab);
            Registered = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.PestControl] Registered the Pest Control trap network prefab.");
            ContractAssetLoader.LogRegisteredPrefab("[MoonContracts.PestControl]", Prefab, true);
            return true;
        }
        catch (System.Exception exception)
        {
            ContractsBootstrap.Log?.LogError($"[MoonContracts.PestControl] Failed to register the Pest Control trap prefab: {exception}");
            // Prefab is assigned only after the root is fully built, so only a failure during
            // network registration or logging finds a prefab here to destroy.
            if (Prefab != null)
            {
                Object.DestroyImmediate(Prefab);
            }
            Prefab = null;
            return false;
        }
    }

    /// <summary>
    /// Instantiates and spawns one trap over a validated-at-spawn placement. Only a server may
    /// call this, and it aborts loudly if the spawned instance is missing its network components.
    /// </summary>
    internal static PestControlTrapController TrySpawn(PestControlTrapPlacement placement, int capturesRequired)
    {
        if (placement == null || !placement.IsSpawnReady)
        {
            // A null placement gets a fixed tag, and any other refusal logs the placement's own
            // validity summary explaining why it is not ready.
            var validity = placement == null ? "placement-null" : placement.BuildProductionValiditySummary(true);
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.PestControl] Trap spawn refused: {validity}.");
            return null;
        }

        var networkManager = Unity.Netcode.NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.PestControl] Trap spawn refused: not the server.");
            return null;
        }
        if (!Register() || Prefab == null)
        {
            return null;
        }

        var instance = Object.Instantiate(
            Prefab,
            placement.Center,
            Quaternion.Euler(0f, placement.Yaw, 0f));
        instance.name = "LGU_PestControlTrap_Spawned";
        // The copy is cleared of hide flags and activated so it becomes a normal scene object,
        // whatever state the template is kept in.
        instance.hideFlags = HideFlags.None;
        instance.SetActive(true);

        var networkObject = instance.GetComponent<Unity.Netcode.NetworkObject>();
        var controller = instance.GetComponent<PestControlTrapController>();
        if (networkObject == null || controller == null)
        {
            ContractsBootstrap.Log?.LogError("[MoonContracts.PestControl] Trap prefab is missing its NetworkObject or controller; the trap would exist on the host only. Aborting spawn.");
            Object.Destroy(instance);
            return null;
        }

        // Runs before Spawn so the controller already holds its footprint, clearance, capture
        // count and lever pose when the object goes live; only the Y angle of the lever rotation
        // is passed.
        controller.ServerPrepare(
            placement.FootprintMeters,
            placement.CeilingClearanceMeters,
            capturesRequired,
            placement.LeverPosition,
            placement.LeverRotation.eulerAngles.y);

        // True makes the spawned trap be destroyed along with its scene.
        networkObject.Spawn(true);
        // The logged lever and capture count are read back from the controller after preparation,
        // not from the placement.
        var lever = controller.LeverPosition;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.PestControl] PEST_TRAP_SPAWN id={networkObject.NetworkObjectId} " +
            $"center=({placement.Center.x:0.0},{placement.Center.y:0.0},{placement.Center.z:0.0}) " +
            $"footprint={placement.FootprintMeters:0.00}m yaw={placement.Yaw:0.0} " +
            $"capturesRequired={controller.CapturesRequired} " +
            $"lever=({lever.x:0.00},{lever.y:0.00},{lever.z:0.00}) leverYaw={controller.LeverYaw:0.0}");
        return controller;
    }

    internal static bool TryDespawn(PestControlTrapController controller)
    {
        if (controller == null)
        {
            return false;
        }
        var networkManager = Unity.Netcode.NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer)
        {
            return false;
        }
        var networkObject = controller.NetworkObject;
        if (networkObject == null || !networkObject.IsSpawned)
        {
            return false;
        }
        // True also destroys the trap object, not just its network presence.
        networkObject.Despawn(true);
        return true;
    }
}
