/*
 * Patches RoundManager.SpawnEnemyGameObject(Vector3, float, int) with a prefix that can cancel a
 * spawn. TargetMethods yields that overload only if it exists; otherwise it logs a warning and
 * nothing is patched.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    [HarmonyPatch]
    internal static class WhistleblowerEnemyIndexSpawnGuardPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var method = AccessTools.Method(typeof(RoundManager), "SpawnEnemyGameObject",
                new System.Type[] { typeof(UnityEngine.Vector3), typeof(float), typeof(int) });
            if (method != null)
            {
                yield return method;
            }
            else
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts] Could not find RoundManager.SpawnEnemyGameObject(Vector3,float,int); Whistleblower index spawn guard was not patched.");
            }
        }

        /// <summary>
        /// Returning false skips the original method, so no enemy spawns; the index is first
        /// resolved to an EnemyType through MoonContractState.
        /// </summary>
        static bool Prefix(RoundManager __instance, int enemyIndex)
        {
            EnemyType enemyType = MoonContractState.ResolveLevelEnemyType(__instance, enemyIndex);
            return MoonContractState.ShouldAllowWhistleblowerSpawn(enemyType);
        }
    }
}
