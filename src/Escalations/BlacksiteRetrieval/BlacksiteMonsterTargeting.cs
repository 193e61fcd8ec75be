/*
 * Sends monster-versus-soldier calls to both the vanilla-monster motor and the passive adapter
 * registry, so callers use a single entry point. Resets and soldier notifications go to the motor
 * first, then to the adapter. ForceAggro picks one of the two by the monster's LeasedMotor
 * capability.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>Facade for the dedicated vanilla-monster motor and the separate passive compatibility adapter.</summary>
    internal static class BlacksiteMonsterTargeting
    {
        internal static void Reset()
        {
            BlacksiteVanillaMonsters.Reset();
            BlacksiteMonsterCombatAdapterRegistry.Reset();
        }

        internal static void ForceAggro(EnemyAI enemy, BlacksiteSoldierAI soldier, float seconds)
        {
            // Leased-motor monsters ignore the seconds value, because the motor is forced without
            // a duration.
            if (BlacksiteMonsterCapabilities.For(enemy).LeasedMotor)
            {
                BlacksiteVanillaMonsters.ForceAggro(enemy, soldier);
                return;
            }
            BlacksiteMonsterCombatAdapterRegistry.ForceAggro(enemy, soldier, seconds);
        }

        internal static void SignalSoldierThreat(BlacksiteSoldierAI soldier, float radius, float seconds)
        {
            if (BlacksiteVanillaMonsters.Authority() && BlacksiteVanillaMonsters.Living(soldier))
            {
                // One vanilla server noise for the first reveal. The motor still waits for the monster’s own
                // normal hearing rules before leasing; this is deliberately not repeated by the motor leases.
                RoundManager.Instance?.PlayAudibleNoise(soldier.transform.position, radius, 1f, 0, false, 0);
            }
            // The adapter signal runs even when no noise was played, since it applies its own
            // server check.
            BlacksiteMonsterCombatAdapterRegistry.SignalSoldierThreat(soldier, radius, seconds);
        }

        internal static void UpdateRuntime()
        {
            // The motor and adapter updates are timed under separate names, so each shows up on
            // its own.
            using (var measure = new MoonContractTimingScope("Blacksite.Monsters.Vanilla"))
            {
                BlacksiteVanillaMonsters.UpdateRuntime();
            }
            using (var measure = new MoonContractTimingScope("Blacksite.Monsters.Adapters"))
            {
                BlacksiteMonsterCombatAdapterRegistry.UpdateRuntime();
            }
        }

        internal static void NotifySoldierUnavailable(BlacksiteSoldierAI soldier)
        {
            // Both paths are told, motor first, so neither keeps targeting the lost soldier.
            BlacksiteVanillaMonsters.NotifySoldierUnavailable(soldier);
            BlacksiteMonsterCombatAdapterRegistry.NotifySoldierUnavailable(soldier);
        }

        internal static void NotifySoldierHeld(BlacksiteSoldierAI soldier)
        {
            BlacksiteVanillaMonsters.NotifySoldierHeld(soldier);
            BlacksiteMonsterCombatAdapterRegistry.NotifySoldierHeld(soldier);
        }
    }
}
