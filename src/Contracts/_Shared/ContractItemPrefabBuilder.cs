using Unity.Netcode;
using UnityEngine;
using TelviVia.Experience.Scan;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Pieces shared by the contracts' runtime-built network prefabs.
    /// </summary>
    internal static class ContractItemPrefabBuilder
    {
        /// <summary>
        /// Adds the prefab's NetworkObject with a hash derived from the module and prefab names, so
        /// host and clients resolve the same prefab.
        /// </summary>
        internal static NetworkObject AddNetworkObject(GameObject root, string module, string name)
        {
            NetworkObject network = root.GetComponent<NetworkObject>() ?? root.AddComponent<NetworkObject>();
            ContractAssetLoader.AssignStableNetworkHash(network, module, name);
            return network;
        }

        /// <summary>
        /// A child on the scan-node layer whose trigger box covers the given local volume; the
        /// caller adds the ScanNodeProperties to it.
        /// </summary>
        internal static GameObject CreateScanNodeVolume(GameObject prefab, Vector3 center, Vector3 size)
        {
            var node = new GameObject("ScanNode");
            node.layer = ScanNodePolicy.Layer;
            node.transform.SetParent(prefab.transform, false);
            node.transform.localPosition = center;
            var box = node.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            return node;
        }
    }
}
