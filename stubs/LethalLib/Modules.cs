// Stands in for the LethalLib content-registration mod (LethalLib): registries of the network prefabs, items and enemies handed to it, and the mixer fix-up.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>The prefabs registered so far, in registration order, each once.</summary>
        public static IReadOnlyList<GameObject> RegisteredPrefabs => Prefabs;

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab);
        }
    }

    public static class Items
    {
        /// <summary>The plain (neither scrap nor shop) items registered so far, each once.</summary>
        public static readonly List<Item> plainItems = new List<Item>();

        public static void RegisterItem(Item plainItem)
        {
            if (plainItem == null) throw new ArgumentNullException(nameof(plainItem));
            if (!plainItems.Contains(plainItem)) plainItems.Add(plainItem);
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Points every audio source under the prefab (inactive ones too) at the game's own mixer group of the same
        /// name, where the game's mixer has one; a source whose group the game lacks keeps its group.
        /// </summary>
        public static void FixMixerGroups(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            AudioMixer gameMixer = SoundManager.Instance != null ? SoundManager.Instance.diageticMixer : null;
            if (gameMixer == null) return;
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                AudioMixerGroup group = source.outputAudioMixerGroup;
                if (group == null) continue;
                foreach (AudioMixerGroup gameGroup in gameMixer.FindMatchingGroups(group.name))
                {
                    if (gameGroup.name == group.name)
                    {
                        source.outputAudioMixerGroup = gameGroup;
                        break;
                    }
                }
            }
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            All = ~0
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default,
            Daytime,
            Outside
        }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        /// <summary>The enemies registered so far, with their rarity, levels, spawn type and bestiary entry.</summary>
        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            if (enemy == null) throw new ArgumentNullException(nameof(enemy));
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy,
                rarity = rarity,
                spawnLevels = levelFlags,
                spawnType = spawnType,
                terminalNode = infoNode,
                infoKeyword = infoKeyword
            });
        }
    }
}
