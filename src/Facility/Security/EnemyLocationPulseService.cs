using System.Collections.Generic;
using TelviVia.Experience.Scan;
using UnityEngine;

namespace TelviVia.Facility.Security
{
    /// <summary>
    /// Reveals where tracked interior enemies are: a pulse pins an enemy's scan node on the HUD
    /// for a few seconds, so it shows through walls as if just scanned.
    /// </summary>
    internal static class EnemyLocationPulseService
    {
        private const float PulseSeconds = 4f;

        private static readonly HashSet<ScanNodeProperties> Pinned = new HashSet<ScanNodeProperties>();

        internal static bool IsValidInteriorEnemy(EnemyAI enemy)
        {
            return enemy != null && !enemy.isEnemyDead && !enemy.isOutside && enemy.gameObject.activeInHierarchy;
        }

        internal static void PulseEnemies(IReadOnlyList<EnemyAI> enemies, float now)
        {
            if (enemies == null)
            {
                return;
            }

            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                ScanNodeProperties node = IsValidInteriorEnemy(enemy) ? enemy.GetComponentInChildren<ScanNodeProperties>() : null;
                if (node != null && PinnedScanNodes.Pin(node, PulseSeconds))
                {
                    Pinned.Add(node);
                }
            }
        }

        /// <summary>
        /// Ends every pulse still showing.
        /// </summary>
        internal static void ResetRunState()
        {
            foreach (ScanNodeProperties node in Pinned)
            {
                PinnedScanNodes.Unpin(node);
            }

            Pinned.Clear();
        }
    }
}
