/*
 * Instantiates a prefab at a given pose, makes sure it is active, network-spawns its NetworkObject
 * and parents it under the round's props container. Each step can be timed under a caller-supplied
 * name: index 0 is instantiate, 1 is activate, 2 is network spawn and 3 is parenting. A null
 * prefab or a null instance returns false with no object. A prefab without a NetworkObject is
 * destroyed again and returns false, so no host-only copy is left behind.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Escalations._Shared;

namespace TelviVia.Facility.Interior
{
    internal static class InteriorInjectionService
    {
        internal static bool TrySpawnPrefabInstance(
            GameObject prefab,
            Vector3 position,
            Quaternion rotation,
            out NetworkObject spawnedObject,
            string[] stepTimingNames = null)
        {
            spawnedObject = null;
            if (prefab == null) {
                return false;
            }

            var instantiateStart = MoonContractTimingScope.Timestamp();
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            RecordSpawnStep(stepTimingNames, 0, instantiateStart);
            if (instance == null) {
                return false;
            }

            var activateStart = MoonContractTimingScope.Timestamp();
            // The instance is switched on before any network spawn.
            if (!instance.activeSelf) {
                instance.SetActive(true);
            }
            RecordSpawnStep(stepTimingNames, 1, activateStart);

            spawnedObject = instance.GetComponent<NetworkObject>();
            if (spawnedObject == null) {
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogError(
                    "[MoonContracts] Interior injection prefab '" + prefab.name + "' has no NetworkObject; "
                    + "the instance would exist on the host only. Aborting spawn.");
                UnityEngine.Object.Destroy(instance);
                return false;
            }

            // If the NetworkObject already reports being spawned, both the spawn step and the
            // parenting step are skipped, their timings are not recorded, and the method still
            // returns true.
            if (!spawnedObject.IsSpawned) {
                var networkSpawnStart = MoonContractTimingScope.Timestamp();
                // destroyWithScene false keeps the network object alive across a scene unload.
                spawnedObject.Spawn(destroyWithScene: false);
                RecordSpawnStep(stepTimingNames, 2, networkSpawnStart);

                var propsParentingStart = MoonContractTimingScope.Timestamp();
                // Runs after Spawn. Passing true keeps the world pose that was requested at
                // instantiation. Parenting is skipped without error when there is no round or
                // container.
                if (StartOfRound.Instance?.propsContainer != null) {
                    spawnedObject.TrySetParent(StartOfRound.Instance.propsContainer, true);
                }
                RecordSpawnStep(stepTimingNames, 3, propsParentingStart);
            }

            return true;
        }

        /// <summary>
        /// Records a step only when a name exists for its index. Example: a two-name array times
        /// only instantiate and activate.
        /// </summary>
        private static void RecordSpawnStep(string[] stepTimingNames, int index, long startTicks)
        {
            if (stepTimingNames != null && index < stepTimingNames.Length) {
                MoonContractTimingScope.Record(stepTimingNames[index], startTicks);
            }
        }
    }
}
