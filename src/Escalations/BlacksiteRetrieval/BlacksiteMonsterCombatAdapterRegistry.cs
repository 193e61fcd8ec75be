/*
 * Gives monsters that do not use the leased motor a temporary, server-only lease on a Blacksite
 * soldier, and drives RadMech stomp hits against soldiers. Leases live in Targets, one soldier per
 * enemy. ForceAggro and SignalSoldierThreat create or extend forced leases, and
 * AcquirePassiveTargets adds the nearest visible soldier in range. On each OnPerceptionPass,
 * UpdateActiveTargets drops leases that lost range, sight, validity or player priority. Stomp
 * postfixes call NotifyRadMechStomp, which may create a lease and deal spaced-out damage. Soldier
 * loss, predator holds and lifetime resets all go through ReleaseTarget, so the kiwi threat
 * release runs before an entry is removed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>Temporary compatibility for monsters until their vanilla path succeeds.</summary>
    internal static class BlacksiteMonsterCombatAdapterRegistry
    {
        /// <summary>
        /// Passive leases reach 20m, and a forced lease reaches 36m while ForcedUntil is still in
        /// the future.
        /// </summary>
        private const float PassiveAcquireRange = 20f;
        private const float ForcedAcquireRange = 36f;
        /// <summary>
        /// Within 6m a soldier counts as seen without a raycast. A threat signal radius is never
        /// smaller than this, and it is also the horizontal overlap accepted between different
        /// worlds.
        /// </summary>
        private const float CloseAcquireRange = 6f;
        /// <summary>
        /// A combined OnPerceptionPass time at or above this many milliseconds is logged as a
        /// warning.
        /// </summary>
        private const double SlowTargetingPassMilliseconds = 3.0;
        /// <summary>
        /// Stomps reach soldiers within 4.75m of the mech's root position.
        /// </summary>
        private const float RadMechStompReach = 4.75f;
        private const int RadMechStompForce = 2;

        /// <summary>
        /// Mutable lease record per enemy. ForcedUntil and NextAttackAllowedAt are Time.time values
        /// that start at zero, so a fresh passive lease is unforced and may attack at once.
        /// </summary>
        private sealed class TargetState
        {
            internal BlacksiteSoldierAI Soldier;
            internal float ForcedUntil;
            internal float NextAttackAllowedAt;
        }

        /// <summary>Removes every active server lease and every temporary monster compatibility.</summary>
        internal static void Reset()
        {
            // Leases are released first so each one still gets its kiwi threat release before the
            // kiwi patches and kiwi state are wiped below.
            ReleaseAllTargets("runtime reset");
            BlacksiteKiwiThreatPatches.Reset();
            BlacksiteKiwiThreatState.Reset();
            BlacksiteThreatAdapterRegistry.ResetFutileDamage();
            BlacksiteThreatAdapterRegistry.ResetWarningFire();
            BlacksiteMonsterCapabilities.Reset();
            // Lifetime tracking and both scratch buffers are emptied, then the capability table is
            // logged after its reset.
            Lifetime.Clear();
            EnemyScratch.Clear();
            SoldierScratch.Clear();
            BlacksiteMonsterCapabilities.LogTableOnce();
        }

        /// <summary>
        /// True only while a lease exists and its soldier is still usable. ReferenceEquals lets a
        /// destroyed Unity enemy reach the lookup instead of stopping on Unity's null overload.
        /// </summary>
        internal static bool Hunts(EnemyAI enemy) => !ReferenceEquals(enemy, null) && Targets.TryGetValue(enemy, out TargetState state) && CanUseSoldier(state.Soldier);

        /// <summary>Passive perception only supplies a target the monster’s own loop can discover.</summary>
        private static bool PassiveAcquires(EnemyAI enemy)
            => BlacksiteMonsterCapabilities.GetSupportLevel(enemy) == BlacksiteMonsterSupportLevel.NativeVisibleThreat;

        /// <summary>Forces one monster toward a soldier until that target is released.</summary>
        internal static void ForceAggro(EnemyAI enemy, BlacksiteSoldierAI soldier, float seconds)
        {
            // Only the server creates adapter leases, and only for monsters whose support level is
            // NativeVisibleThreat.
            if (!IsServerAuthority() || !CanUseEnemy(enemy) || !PassiveAcquires(enemy) || !CanUseSoldier(soldier) || !CanShareCombatSpace(enemy, soldier))
            {
                return;
            }
            float distance = Vector3.Distance(enemy.transform.position, soldier.transform.position);
            // If the monster already targets a live player who is clearly closer, no lease is
            // created.
            if (HasBetterPlayerTarget(enemy, distance))
            {
                return;
            }
            // An existing lease is pointed at this soldier rather than duplicated.
            if (!Targets.TryGetValue(enemy, out TargetState state))
            {
                state = new TargetState();
                Targets.Add(enemy, state);
            }
            state.Soldier = soldier;
            // Forcing only extends a lease. With ForcedUntil at 10, now 5 and seconds 2, it stays
            // at 10. A value of seconds below 0.5 is raised to 0.5.
            state.ForcedUntil = Mathf.Max(state.ForcedUntil, Time.time + Mathf.Max(0.5f, seconds));
            // The diagnostic line is rate limited by a key built from the enemy instance id and
            // soldier index, with a 2-second window.
            if (BlacksiteDiagnostics.Enabled
                && BlacksiteDiagnostics.AllowRateLimited($"adapter.force.{enemy.GetInstanceID()}.{soldier.MemberIndex}", 2f)
                && BlacksiteDiagnostics.AllowLine())
            {
                BlacksiteDiagnostics.Log(
                    "MonsterAdapter",
                    $"forced acquire enemy={DescribeEnemy(enemy)}, soldier={soldier.MemberIndex}, duration={seconds:0.0}s.");
            }
        }

        /// <summary>Turns a hostile noise/reveal into bounded server-owned monster leases.</summary>
        internal static void SignalSoldierThreat(BlacksiteSoldierAI soldier, float radius, float seconds)
        {
            if (!IsServerAuthority() || !CanUseSoldier(soldier))
            {
                return;
            }
            var enemies = RoundManager.Instance?.SpawnedEnemies;
            if (enemies == null)
            {
                return;
            }
            // The radius is at least 6m, so a 3m noise still reaches monsters within 6m of the
            // soldier.
            float effectiveRadius = Mathf.Max(CloseAcquireRange, radius);
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (!CanUseEnemy(enemy) || Vector3.Distance(enemy.transform.position, soldier.transform.position) > effectiveRadius)
                {
                    continue;
                }
                // Monsters without the leased motor go through ForceAggro, which filters further.
                // Leased-motor monsters are forced here only when flagged SquadHunter; any other
                // leased-motor monster is skipped.
                if (!BlacksiteMonsterCapabilities.For(enemy).LeasedMotor)
                {
                    ForceAggro(enemy, soldier, seconds);
                }
                else if (BlacksiteMonsterCapabilities.For(enemy).SquadHunter)
                {
                    BlacksiteVanillaMonsters.ForceAggro(enemy, soldier);
                }
            }
        }

        internal static void UpdateRuntime()
        {
            // Lifetime tracking is advanced with the authority, active-blacksite and
            // living-soldier flags. Only a Reset outcome acts here, and it wipes all adapter
            // state.
            BlacksiteCombatLifetimeAction lifetimeAction = Lifetime.Advance(
                IsServerAuthority(),
                MoonEscalationState.IsBlacksiteActive,
                MoonEscalationState.HasLivingBlacksiteSoldiers);
            if (lifetimeAction == BlacksiteCombatLifetimeAction.Reset)
            {
                Reset();
            }
        }

        internal static void OnPerceptionPass(float now)
        {
            if (!IsServerAuthority())
            {
                return;
            }
            // Pruning runs before passive acquisition, so an enemy released in this pass can be
            // re-acquired under the passive rules in the same pass.
            long perceptionStarted = Stopwatch.GetTimestamp();
            UpdateActiveTargets(now);
            double perceptionMs = ElapsedMilliseconds(perceptionStarted);
            long passiveStarted = Stopwatch.GetTimestamp();
            AcquirePassiveTargets();
            double passiveMs = ElapsedMilliseconds(passiveStarted);
            double totalMs = perceptionMs + passiveMs;
            // Both phases are timed in Stopwatch ticks and reported together only when their sum
            // reaches 3 ms.
            if (totalMs >= SlowTargetingPassMilliseconds)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Timing] Slow BlacksiteMonsterCombatAdapterRegistry.OnPerceptionPass " +
                    $"{totalMs:0.00}ms: UpdateActiveTargets={perceptionMs:0.00}ms " +
                    $"AcquirePassiveTargets={passiveMs:0.00}ms.");
            }
        }

        private static double ElapsedMilliseconds(long startTicks)
        {
            // Converts a tick difference to milliseconds. At 10,000,000 ticks per second, 30,000
            // ticks gives 3.0 ms.
            return (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>RadMech’s own stomp closure reads a live, enabled foot SphereCollider triggered by CharacterControllerB.</summary>
        internal static void NotifyRadMechStomp(RadMechAI mech)
        {
            if (!IsServerAuthority() || !CanUseEnemy(mech))
            {
                return;
            }
            // Refills the shared soldier scratch list with the active blacksite soldiers before
            // the scan.
            CollectSoldiers();
            BlacksiteSoldierAI contact = null;
            // Because closest starts at the reach, only soldiers within 4.75m can become the
            // contact. On equal distances the later soldier wins, because the test is <=.
            float closest = RadMechStompReach;
            for (int index = 0; index < SoldierScratch.Count; index++)
            {
                BlacksiteSoldierAI soldier = SoldierScratch[index];
                if (!CanUseSoldier(soldier) || !CanShareCombatSpace(mech, soldier))
                {
                    continue;
                }
                float distance = Vector3.Distance(mech.transform.position, soldier.transform.position);
                if (distance > RadMechStompReach)
                {
                    continue;
                }
                // Every soldier in reach is reported as a refused contact attack, not only the one
                // chosen.
                BlacksiteThreatAdapterRegistry.NoteRefusedContactAttack(mech, soldier);
                if (distance <= closest)
                {
                    contact = soldier;
                    closest = distance;
                }
            }
            // A leased soldier inside reach overrides the nearest soldier as the contact.
            if (Targets.TryGetValue(mech, out TargetState active)
                && CanUseSoldier(active.Soldier)
                && Vector3.Distance(mech.transform.position, active.Soldier.transform.position) <= RadMechStompReach)
            {
                contact = active.Soldier;
            }
            // Without a contact, or for a mech not at NativeVisibleThreat support, no lease or
            // damage follows.
            if (contact == null || !PassiveAcquires(mech))
            {
                return;
            }
            // Movement/body-contact signal may establish a temporary lease. Immortal damage stays gated below.
            if (!Targets.TryGetValue(mech, out TargetState state))
            {
                // A new lease starts unforced and points at the contact. An existing lease is left
                // as it is.
                state = new TargetState { Soldier = contact };
                Targets.Add(mech, state);
            }
            // Hits are spaced at least 0.7 seconds apart per mech, and each needs an unobstructed
            // ray to the contact.
            if (Time.time < state.NextAttackAllowedAt || !HasLineOfEffect(mech, contact))
            {
                return;
            }
            state.NextAttackAllowedAt = Time.time + 0.7f;
            // Each allowed stomp deals 50 through the soldier's vanilla monster damage path.
            contact.ApplyVanillaMonsterDamage(mech, 50);
        }

        /// <summary>Releases any monster bound to a despawning/consumed soldier.</summary>
        internal static void NotifySoldierUnavailable(BlacksiteSoldierAI soldier)
        {
            if (!IsServerAuthority())
            {
                return;
            }
            // Removing entries while iterating the dictionary is invalid.
            var enemies = new List<EnemyAI>(Targets.Keys);
            foreach (EnemyAI enemy in enemies)
            {
                // Each enemy leasing this soldier gets the soldier-specific kiwi release here,
                // before the general release inside ReleaseTarget.
                if (Targets.TryGetValue(enemy, out TargetState state) && state.Soldier == soldier)
                {
                    BlacksiteKiwiThreatPatches.ReleaseDeadThreat(enemy, soldier);
                    ReleaseTarget(enemy, "soldier unavailable");
                }
            }
        }

        /// <summary>Releases any compatible monster before a predator owns this soldier’s target.</summary>
        internal static void NotifySoldierHeld(BlacksiteSoldierAI soldier)
        {
            // Skips the work on clients and when there are no leases.
            if (!IsServerAuthority() || Targets.Count == 0)
            {
                return;
            }
            // Matching enemies are gathered first because ReleaseTarget removes entries from
            // Targets, which would break the enumeration.
            EnemyScratch.Clear();
            foreach (KeyValuePair<EnemyAI, TargetState> entry in Targets)
            {
                if (entry.Value.Soldier == soldier)
                {
                    EnemyScratch.Add(entry.Key);
                }
            }
            for (int index = 0; index < EnemyScratch.Count; index++)
            {
                ReleaseTarget(EnemyScratch[index], "soldier held by a predator");
            }
            // Scratch is emptied again so it keeps no enemy references between calls.
            EnemyScratch.Clear();
        }

        private static void UpdateActiveTargets(float now)
        {
            if (Targets.Count == 0)
            {
                return;
            }
            // Keys are copied into the scratch list because entries may be released inside the
            // loop.
            EnemyScratch.Clear();
            foreach (EnemyAI enemy in Targets.Keys)
            {
                EnemyScratch.Add(enemy);
            }
            for (int index = 0; index < EnemyScratch.Count; index++)
            {
                EnemyAI enemy = EnemyScratch[index];
                // Skips any entry that is already gone from Targets.
                if (!Targets.TryGetValue(enemy, out TargetState state))
                {
                    continue;
                }
                // A dead, disabled or destroyed enemy or soldier, or a pair that no longer shares
                // combat space, loses its lease at once.
                if (!CanUseEnemy(enemy) || !CanUseSoldier(state.Soldier) || !CanShareCombatSpace(enemy, state.Soldier))
                {
                    ReleaseTarget(enemy, "enemy/soldier invalid or combat spaces separated");
                    continue;
                }
                // Forced leases use 36m and skip the sight test. Unforced leases use 20m and need
                // either 6m proximity or line of effect. For example, an unforced lease at 12m
                // with a wall between is released, while a forced lease at 30m stays.
                bool forced = now <= state.ForcedUntil;
                float distance = Vector3.Distance(enemy.transform.position, state.Soldier.transform.position);
                float range = forced ? ForcedAcquireRange : PassiveAcquireRange;
                bool visible = forced || distance <= CloseAcquireRange || HasLineOfEffect(enemy, state.Soldier);
                if (distance > range || HasBetterPlayerTarget(enemy, distance) || !visible)
                {
                    ReleaseTarget(enemy, "range, line-of-effect, or native player priority");
                }
            }
        }

        private static void AcquirePassiveTargets()
        {
            // The soldier list is refreshed each pass, and when it is empty every lease is
            // dropped.
            CollectSoldiers();
            if (SoldierScratch.Count == 0)
            {
                ReleaseAllTargets("no living Blacksite soldiers");
                return;
            }
            var enemies = RoundManager.Instance?.SpawnedEnemies;
            if (enemies == null)
            {
                return;
            }
            for (int enemyIndex = 0; enemyIndex < enemies.Count; enemyIndex++)
            {
                EnemyAI enemy = enemies[enemyIndex];
                // Enemies that already hold a lease are skipped, so passive acquisition never
                // retargets an existing lease.
                if (!CanUseEnemy(enemy) || Targets.ContainsKey(enemy) || !PassiveAcquires(enemy))
                {
                    continue;
                }
                // The distance is float.MaxValue when no soldier qualifies. The null check runs
                // first, so that value never reaches the player comparison.
                BlacksiteSoldierAI soldier = FindBestSoldier(enemy, out float distance);
                if (soldier == null || HasBetterPlayerTarget(enemy, distance))
                {
                    continue;
                }
                // The soldier is told about the lease after it has been recorded.
                Targets.Add(enemy, new TargetState { Soldier = soldier });
                soldier.NoteAdapterAcquireServer(enemy, distance);
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        "MonsterAdapter",
                        $"passive acquire enemy={DescribeEnemy(enemy)}, soldier={soldier.MemberIndex}, distance={distance:0.0}m.");
                    BlacksitePerceptionDiagnostics.NoteContact(soldier.MemberIndex, soldier.NetworkObjectId, BlacksiteDiagnosticFormat.Target(enemy), "adapter", distance, false);
                }
            }
        }

        /// <summary>
        /// Picks the nearest usable soldier within 20m that shares combat space. Beyond 6m a
        /// soldier also needs line of effect. On a tie the earlier soldier is kept, because an
        /// equal distance is skipped. The raycast runs only for candidates that would improve the
        /// best distance.
        /// </summary>
        private static BlacksiteSoldierAI FindBestSoldier(EnemyAI enemy, out float bestDistance)
        {
            bestDistance = float.MaxValue;
            BlacksiteSoldierAI result = null;
            for (int soldierIndex = 0; soldierIndex < SoldierScratch.Count; soldierIndex++)
            {
                BlacksiteSoldierAI soldier = SoldierScratch[soldierIndex];
                if (!CanUseSoldier(soldier) || !CanShareCombatSpace(enemy, soldier))
                {
                    continue;
                }
                float distance = Vector3.Distance(enemy.transform.position, soldier.transform.position);
                if (distance > PassiveAcquireRange || distance >= bestDistance)
                {
                    continue;
                }
                if (distance > CloseAcquireRange && !HasLineOfEffect(enemy, soldier))
                {
                    continue;
                }
                result = soldier;
                bestDistance = distance;
            }
            return result;
        }

        private static void ReleaseTarget(EnemyAI enemy, string reason)
        {
            // ReferenceEquals lets a destroyed Unity enemy through so its entry can still be
            // removed. The Unity != check below then skips the kiwi call for it.
            if (ReferenceEquals(enemy, null) || !Targets.TryGetValue(enemy, out TargetState state))
            {
                return;
            }
            if (enemy != null)
            {
                BlacksiteKiwiThreatPatches.ReleaseDeadThreat(enemy, null);
            }
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "MonsterAdapter",
                    $"release enemy={DescribeEnemy(enemy)}, soldier={state.Soldier?.MemberIndex.ToString() ?? "<none>"}, reason={reason}.");
            }
            // Removal comes last so the log above can still read the lease.
            Targets.Remove(enemy);
        }

        private static void ReleaseAllTargets(string reason)
        {
            if (Targets.Count == 0)
            {
                return;
            }
            EnemyScratch.Clear();
            foreach (EnemyAI enemy in Targets.Keys)
            {
                EnemyScratch.Add(enemy);
            }
            for (int index = 0; index < EnemyScratch.Count; index++)
            {
                ReleaseTarget(EnemyScratch[index], reason);
            }
            // Clears anything the per-entry releases left behind.
            Targets.Clear();
        }

        private static string DescribeEnemy(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return "<null>";
            }
            // Type name plus instance id keeps two monsters of the same type apart in the logs.
            return $"{enemy.GetType().Name}/{enemy.GetInstanceID()}";
        }

        /// <summary>A live, controlled player clearly closer than the soldier keeps the monster’s native priority.</summary>
        private static bool HasBetterPlayerTarget(EnemyAI enemy, float soldierDistance)
        {
            // Only the monster's current targetPlayer is considered, and only while that player is
            // controlled and alive.
            PlayerControllerB player = enemy.targetPlayer;
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                return false;
            }
            float playerDistance = Vector3.Distance(enemy.transform.position, player.transform.position);
            // The player wins when within the larger of 6m and 85% of the soldier's distance. A
            // soldier at 20m gives 17m, so a player at 15m keeps priority; a soldier at 4m gives
            // 6m.
            return playerDistance <= Mathf.Max(CloseAcquireRange, soldierDistance * 0.85f);
        }

        private static bool HasLineOfEffect(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // The ray starts 1.1m above the enemy's root and aims at the soldier's threat look
            // point.
            Vector3 origin = enemy.transform.position + Vector3.up * 1.1f;
            return HasUnobstructedRay(origin, soldier.GetThreatLookTransform().position, soldier);
        }

        private static bool HasUnobstructedRay(Vector3 origin, Vector3 target, BlacksiteSoldierAI expected)
        {
            Vector3 offset = target - origin;
            // A target within 0.1m (squared length 0.01) counts as visible without a cast.
            if (offset.sqrMagnitude <= 0.01f)
            {
                return true;
            }
            // If the round's collider mask is unavailable, all layers are used. Trigger colliders
            // are ignored.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            if (!Physics.Raycast(origin, offset.normalized, out RaycastHit hit, offset.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // A hit still counts as clear when the collider belongs to the expected soldier or one
            // of its children.
            return hit.collider != null && hit.collider.GetComponentInParent<BlacksiteSoldierAI>() == expected;
        }

        private static bool CanUseEnemy(EnemyAI enemy)
        {
            // Soldiers are themselves EnemyAI and are excluded here, so they are never leased as
            // attackers.
            return enemy != null
                && !enemy.isEnemyDead
                && enemy.isActiveAndEnabled
                && !(enemy is BlacksiteSoldierAI)
                && enemy.gameObject != null
                && enemy.gameObject.activeInHierarchy;
        }

        private static bool CanUseSoldier(BlacksiteSoldierAI soldier)
        {
            // A soldier that has boarded the ship, is held by a predator, or is dead locally or by
            // replication cannot be leased.
            return soldier != null
                && soldier.isActiveAndEnabled
                && !soldier.isEnemyDead
                && !soldier.ReplicatedDead
                && !soldier.HasBoardedShip
                && !soldier.PredatorHeld
                && soldier.gameObject != null
                && soldier.gameObject.activeInHierarchy;
        }

        /// <summary>Also requires useful soldier-space overlap; floor/Y deltas up to 6m still share the sparse Blacksite interior.</summary>
        private static bool CanShareCombatSpace(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // Enemy and soldier in the same world always share combat space. Otherwise only
            // horizontal distance counts: 4m across and 10m up still shares, but 7m across does
            // not.
            if (BlacksiteWorld.Same(enemy, soldier))
            {
                return true;
            }
            Vector3 delta = enemy.transform.position - soldier.transform.position;
            delta.y = 0f;
            return delta.magnitude <= CloseAcquireRange;
        }

        private static void CollectSoldiers()
        {
            SoldierScratch.Clear();
            MoonEscalationState.CollectActiveBlacksiteSoldiers(SoldierScratch);
        }

        /// <summary>
        /// All lease changes and all damage are limited to the server instance of the round.
        /// </summary>
        private static bool IsServerAuthority()
            => RoundManager.Instance != null && RoundManager.Instance.IsServer;

        /// <summary>
        /// Holds one lease per enemy, and several enemies may share one soldier.
        /// </summary>
        private static readonly Dictionary<EnemyAI, TargetState> Targets = new Dictionary<EnemyAI, TargetState>();
        /// <summary>
        /// Shared scratch list, reused by several methods, each of which clears it before filling
        /// it.
        /// </summary>
        private static readonly List<EnemyAI> EnemyScratch = new List<EnemyAI>();
        /// <summary>
        /// Filled by CollectSoldiers and read by the stomp scan and the passive scan.
        /// </summary>
        private static readonly List<BlacksiteSoldierAI> SoldierScratch = new List<BlacksiteSoldierAI>();
        private static readonly BlacksiteCombatLifetime Lifetime = new BlacksiteCombatLifetime();
    }

    /// <summary>Bounded, server-signaled stop-distance RadMech hits against temporarily leased soldiers.</summary>
    [HarmonyLib.HarmonyPatch(typeof(RadMechAI))]
    internal static class BlacksiteRadMechAttackEventPatches
    {
        /// <summary>
        /// All three stomp variants run the same postfix, so one-foot and two-foot stomps get
        /// identical soldier handling.
        /// </summary>
        [HarmonyLib.HarmonyPatch("StompLeftFoot")]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterLeftStomp(RadMechAI __instance)
        {
            BlacksiteMonsterCombatAdapterRegistry.NotifyRadMechStomp(__instance);
        }

        [HarmonyLib.HarmonyPatch("StompRightFoot")]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterRightStomp(RadMechAI __instance)
        {
            BlacksiteMonsterCombatAdapterRegistry.NotifyRadMechStomp(__instance);
        }

        [HarmonyLib.HarmonyPatch("StompBothFeet")]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterBothFeetStomp(RadMechAI __instance)
        {
            BlacksiteMonsterCombatAdapterRegistry.NotifyRadMechStomp(__instance);
        }
    }
}
