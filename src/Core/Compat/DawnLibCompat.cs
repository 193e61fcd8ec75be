using System.Collections.Generic;
using LethalLib.Modules;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// Registers the plug-in's own content with the content loaders it depends on, once per
    /// prefab and once per item key.
    /// </summary>
    internal static class DawnLibCompat
    {
        private static readonly HashSet<GameObject> RegisteredPrefabs = new HashSet<GameObject>();
        private static readonly HashSet<GameObject> FixedMixers = new HashSet<GameObject>();
        private static readonly Dictionary<string, Item> RegisteredItems = new Dictionary<string, Item>();

        internal static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && RegisteredPrefabs.Add(prefab))
            {
                NetworkPrefabs.RegisterNetworkPrefab(prefab);
            }
        }

        /// <summary>
        /// Points the prefab's audio sources at the game's mixer groups.
        /// </summary>
        internal static void FixMixerGroups(GameObject prefab)
        {
            if (prefab != null && FixedMixers.Add(prefab))
            {
                Utilities.FixMixerGroups(prefab);
            }
        }

        /// <summary>
        /// A key registers one item; registering the key again is ignored.
        /// </summary>
        internal static void RegisterItem(string key, Item item)
        {
            if (item == null || string.IsNullOrEmpty(key) || RegisteredItems.ContainsKey(key))
            {
                return;
            }

            RegisteredItems[key] = item;
            Items.RegisterItem(item);
        }
    }
}
