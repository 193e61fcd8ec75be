using HarmonyLib;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>Tracks the Nutcracker shotgun blast currently being fired, and on a dedicated
    /// server traces that blast against Blacksite soldiers itself.</summary>
    internal static class BlacksiteNativeShotgun
    {
        /// <summary>The shot being fired right now, if any.</summary>
        internal static Shot Current;

        /// <summary>Source of shot ids.</summary>
        private static long _sequence;

        internal sealed class Shot
        {
            internal long Id;
            internal NutcrackerEnemyAI Enemy;
        }

        internal static Shot Begin(NutcrackerEnemyAI enemy)
        {
            return new Shot { Id = ++_sequence, Enemy = enemy };
        }

        /// <summary>On a dedicated server, traces the gun's ray and hits every living Blacksite
        /// soldier it passes through.</summary>
        internal static void ApplyDedicated(NutcrackerEnemyAI enemy)
        {
            if (!BlacksiteShotgunTrace.DedicatedFallback(enemy.IsServer, enemy.IsClient)
                || enemy.gun == null)
            {
                return;
            }
            // The outer shot is kept and restored in finally, so a nested or throwing trace never
            // leaves this shot marked as current.
            Shot saved = Current;
            Current = Begin(enemy);
            try
            {
                Transform lookFrom = enemy.gun.shotgunRayPoint;
                BlacksiteShotgunTrace.Visit(lookFrom.position, lookFrom.forward,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    c =>
                    {
                        // Returning 0 skips a collider; the instance id groups the colliders of
                        // one soldier, so a soldier with several colliders is presumably hit once.
                        BlacksiteSoldierAI soldier = c.GetComponentInParent<BlacksiteSoldierAI>();
                        if (soldier == null || soldier.isEnemyDead)
                        {
                            return 0;
                        }
                        return soldier.GetInstanceID();
                    },
                    (c, force) => c.GetComponentInParent<BlacksiteSoldierAI>().HitEnemy(
                        force, null, true, -1));
            }
            finally
            {
                Current = saved;
            }
        }
    }

    /// <summary>Marks a shot as current while <c>ShotgunItem.ShootGun</c> runs in the hands of a
    /// Nutcracker, and restores the previous shot in the finalizer so overlapping shots are safe.</summary>
    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    internal static class BlacksiteNativeShotgunPatch
    {
        private static readonly AccessTools.FieldRef<ShotgunItem, EnemyAI> Holder
            = AccessTools.FieldRefAccess<ShotgunItem, EnemyAI>("heldByEnemy");

        private static void Prefix(ShotgunItem __instance, out BlacksiteNativeShotgun.Shot __state)
        {
            __state = BlacksiteNativeShotgun.Current;
            // A gun not held by a Nutcracker clears the current shot, so hits from a player's gun
            // are not attributed to a Nutcracker.
            BlacksiteNativeShotgun.Current = Holder(__instance) is NutcrackerEnemyAI nutcrackerAi
                ? BlacksiteNativeShotgun.Begin(nutcrackerAi) : null;
        }

        /// <summary>
        /// A finalizer runs even when ShootGun throws, so the earlier shot is always restored.
        /// </summary>
        private static void Finalizer(BlacksiteNativeShotgun.Shot __state)
        {
            BlacksiteNativeShotgun.Current = __state;
        }
    }
}
