/*
 * Tracks enemies spawned during a containment breach and pulses their locations through
 * EnemyLocationPulseService, once on registration and then every 20 seconds of unscaled time.
 * RegisterSpawnedEnemies keeps only valid interior enemies, keys them by instance id and pulses
 * them at once. Tick is meant to be called repeatedly. It drops entries whose enemy is no longer
 * valid and pulses those whose next pulse is due. The scratch lists are shared and refilled on
 * each call.
 */
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Facility.Security;

namespace TelviVia.Contracts.ContainmentBreach
{
    internal static class ContainmentWaveHunter
    {
        /// <summary>
        /// Keyed by instance id, so registering the same enemy again overwrites its entry and
        /// restarts its 20-second schedule instead of adding a duplicate.
        /// </summary>
        private static readonly Dictionary<int, TrackedEnemy> BreachEnemies = new Dictionary<int, TrackedEnemy>();
        private static readonly List<EnemyAI> PulseBuffer = new List<EnemyAI>(16);
        private static readonly List<int> RemovalBuffer = new List<int>(16);

        internal static void ResetRunState()
        {
            ClearTrackedEnemies();
            EnemyLocationPulseService.ResetRunState();
        }

        internal static void ClearTrackedEnemies()
        {
            BreachEnemies.Clear();
            PulseBuffer.Clear();
            RemovalBuffer.Clear();
        }

        internal static void RegisterSpawnedEnemies(IReadOnlyList<EnemyAI> enemies)
        {
            if (enemies == null || enemies.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            PulseBuffer.Clear();
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (!EnemyLocationPulseService.IsValidInteriorEnemy(enemy))
                {
                    continue;
                }

                int instanceId = enemy.GetInstanceID();
                // The enemy is pulsed now, so its next pulse falls 20 seconds later.
                BreachEnemies[instanceId] = new TrackedEnemy(enemy, now + 20f);
                PulseBuffer.Add(enemy);
            }

            // The buffer may be empty if every enemy was filtered out, and it is still passed on.
            EnemyLocationPulseService.PulseEnemies(PulseBuffer, now);
        }

        internal static void Tick()
        {
            if (BreachEnemies.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            PulseBuffer.Clear();
            RemovalBuffer.Clear();

            foreach (KeyValuePair<int, TrackedEnemy> pair in BreachEnemies)
            {
                TrackedEnemy entry = pair.Value;
                // Invalid entries are only queued here, because removing from the dictionary
                // during the foreach would break the enumerator.
                if (!EnemyLocationPulseService.IsValidInteriorEnemy(entry.Enemy))
                {
                    RemovalBuffer.Add(pair.Key);
                    continue;
                }

                // The 0.001 tolerance treats an entry as due slightly early. For example, with
                // NextPulseAt 40.0 and now 39.9995, 40.0 is not less than 40.0, so the enemy
                // pulses.
                if (now + 0.001f < entry.NextPulseAt)
                {
                    continue;
                }

                // This is safe during enumeration because only the TrackedEnemy object changes,
                // not the dictionary.
                entry.NextPulseAt = now + 20f;
                PulseBuffer.Add(entry.Enemy);
            }

            for (int i = 0; i < RemovalBuffer.Count; i++)
            {
                BreachEnemies.Remove(RemovalBuffer[i]);
            }

            // Called even when nothing is due, which passes an empty buffer.
            EnemyLocationPulseService.PulseEnemies(PulseBuffer, now);
        }

        /// <summary>
        /// A class rather than a struct, so writing NextPulseAt through a dictionary value
        /// persists.
        /// </summary>
        private sealed class TrackedEnemy
        {
            internal readonly EnemyAI Enemy;
            internal float NextPulseAt;

            internal TrackedEnemy(EnemyAI enemy, float nextPulseAt)
            {
                Enemy = enemy;
                NextPulseAt = nextPulseAt;
            }
        }
    }
}
