using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Core.Compatibility
{
    /// <summary>
    /// Finds components of a type, possibly from another plug-in, on the network objects the
    /// session has spawned. Searching the spawn table instead of the whole scene skips prefabs
    /// and unspawned copies.
    /// </summary>
    internal static class SpawnedNetworkSearch
    {
        internal static Component FindFirst(Type type)
        {
            foreach (NetworkObject networkObject in Spawned())
            {
                Component component = networkObject.GetComponent(type);
                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears results and fills it with every match.
        /// </summary>
        internal static void FindAll(Type type, List<Component> results)
        {
            results.Clear();
            foreach (NetworkObject networkObject in Spawned())
            {
                Component component = networkObject.GetComponent(type);
                if (component != null)
                {
                    results.Add(component);
                }
            }
        }

        private static IEnumerable<NetworkObject> Spawned()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.SpawnManager != null)
            {
                foreach (NetworkObject networkObject in manager.SpawnManager.SpawnedObjects.Values)
                {
                    if (networkObject != null)
                    {
                        yield return networkObject;
                    }
                }
            }
        }
    }
}
