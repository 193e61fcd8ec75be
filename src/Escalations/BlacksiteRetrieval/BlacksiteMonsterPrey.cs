/*
 * Lets an external predator mod register its monster type, find Blacksite soldiers it may take as
 * prey, and run a server-side capture lifecycle on them. A capture stores one Hold per captor in
 * Holds, with the soldier and the captor's network id, and marks the soldier Held; PoseHeld then
 * moves the soldier while it is held. Kill, Consume and Release act only on the exact
 * captor-soldier pair that was recorded. Consume and Release end the hold, while Kill leaves it in
 * place. TickHoldsServer ends holds whose captor died or despawned, or whose soldier no longer
 * reports that captor, and ReleaseHoldsServer ends all holds at round reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>Official optional bridge; no public vanilla monster method/static is changed.</summary>
    public static class BlacksiteMonsterPrey
    {
        public const int ProtocolVersion = 1;

        public static bool RegisterPredator(System.Type predatorType, string displayName)
            => BlacksiteMonsterCapabilities.RegisterPredator(predatorType, displayName);

        /// <summary>
        /// A null buffer returns 0 without collecting anything.
        /// </summary>
        public static int CollectPrey(List<EnemyAI> buffer)
            => buffer != null ? BlacksiteVanillaMonsters.CollectPredatorPrey(buffer) : 0;

        /// <summary>
        /// Only Blacksite soldiers can be prey, and the prey test itself is done by the vanilla
        /// monster module.
        /// </summary>
        public static bool IsPrey(EnemyAI enemy)
            => enemy is BlacksiteSoldierAI soldier && BlacksiteVanillaMonsters.IsPredatorPrey(soldier);

        /// <summary>
        /// Unity's null check makes a destroyed soldier return null.
        /// </summary>
        public static Transform GetLookTransform(EnemyAI enemy)
            => enemy is BlacksiteSoldierAI soldier && soldier != null
                ? soldier.GetThreatLookTransform()
                : null;

        /// <summary>
        /// Holding is decided by the soldier's own record of the captor's network id, not by Holds.
        /// </summary>
        public static bool IsHeldBy(EnemyAI captor, EnemyAI soldier)
            => captor != null && soldier is BlacksiteSoldierAI blacksite && blacksite != null
                && blacksite.PredatorHeldBy(captor.NetworkObjectId);

        /// <summary>Server-only owner assignment; Held poser keeps body/material/audio/cache advancing.</summary>
        public static bool TryBeginCapture(EnemyAI captor, EnemyAI soldier)
        {
            // Refuses unless this is the server, the captor is alive, spawned and not itself a
            // soldier, the target is valid prey, and the captor is neither holding nor capturing
            // already. A captor therefore holds at most one soldier.
            if (!BlacksiteVanillaMonsters.Authority() || !CaptorLive(captor)
                || captor is BlacksiteSoldierAI || !(soldier is BlacksiteSoldierAI held)
                || !BlacksiteVanillaMonsters.IsPredatorPrey(held) || Holds.ContainsKey(captor)
                || BlacksiteVanillaMonsters.IsCapturing(captor))
            {
                return false;
            }
            ulong id = captor.NetworkObjectId;
            // The hold is recorded before the soldier is marked Held. Targeting then drops every
            // motor and adapter lease on that soldier.
            Holds[captor] = new Hold { Soldier = held, CaptorId = id };
            held.SetPredatorHoldServer(id, BlacksitePredatorHoldStage.Held);
            BlacksiteMonsterTargeting.NotifySoldierHeld(held);
            Log(held, captor, "capture");
            return true;
        }

        /// <summary>
        /// Kills the held soldier but keeps the hold, so a later Consume or Release still finds it.
        /// </summary>
        public static bool Kill(EnemyAI captor, EnemyAI soldier)
            => TryGetHold(captor, soldier, out BlacksiteSoldierAI held) && KillHeld(captor, held);

        public static bool Consume(EnemyAI captor, EnemyAI soldier)
        {
            if (!TryGetHold(captor, soldier, out BlacksiteSoldierAI held) || !KillHeld(captor, held))
            {
                return false;
            }
            // The captor id is read before the entry is removed, so the Consumed stage carries it.
            ulong id = Holds[captor].CaptorId;
            Holds.Remove(captor);
            held.SetPredatorHoldServer(id, BlacksitePredatorHoldStage.Consumed);
            Log(held, captor, "consume");
            return true;
        }

        public static bool Release(EnemyAI captor, EnemyAI soldier)
        {
            // Requires the exact recorded soldier reference; any other soldier leaves the hold
            // intact.
            if (!BlacksiteVanillaMonsters.Authority() || ReferenceEquals(captor, null)
                || !Holds.TryGetValue(captor, out Hold hold) || !ReferenceEquals(hold.Soldier, soldier))
            {
                return false;
            }
            EndHold(captor, hold, "release");
            return true;
        }

        public static bool PoseHeld(EnemyAI captor, EnemyAI soldier, Vector3 position, Quaternion rotation)
        {
            // Only the captor that the soldier reports as its holder may pose it.
            if (!IsHeldBy(captor, soldier))
            {
                return false;
            }
            ((BlacksiteSoldierAI)soldier).PosePredatorHold(position, rotation);
            return true;
        }

        internal static void TickHoldsServer()
        {
            if (Holds.Count == 0)
            {
                return;
            }
            // Captors to end are gathered first, because EndHold removes entries from Holds.
            Ending.Clear();
            foreach (KeyValuePair<EnemyAI, Hold> entry in Holds)
            {
                BlacksiteSoldierAI held = entry.Value.Soldier;
                if (!CaptorLive(entry.Key) || held == null || !held.PredatorHeldBy(entry.Value.CaptorId))
                {
                    Ending.Add(entry.Key);
                }
            }
            foreach (EnemyAI captor in Ending)
            {
                if (Holds.TryGetValue(captor, out Hold hold))
                {
                    EndHold(captor, hold, "captor-lost");
                }
            }
            Ending.Clear();
        }

        internal static void ReleaseHoldsServer()
        {
            if (Holds.Count == 0)
            {
                return;
            }
            Ending.Clear();
            // All captors are copied first, because EndHold removes each entry.
            Ending.AddRange(Holds.Keys);
            foreach (EnemyAI captor in Ending)
            {
                if (Holds.TryGetValue(captor, out Hold hold))
                {
                    EndHold(captor, hold, "round-reset");
                }
            }
            Holds.Clear();
            Ending.Clear();
        }

        /// <summary>
        /// Drops the first hold found on this soldier without changing the soldier's hold stage and
        /// without logging.
        /// </summary>
        internal static void ForgetSoldier(BlacksiteSoldierAI soldier)
        {
            if (Holds.Count == 0)
            {
                return;
            }
            EnemyAI captor = null;
            bool found = false;
            foreach (KeyValuePair<EnemyAI, Hold> entry in Holds)
            {
                if (ReferenceEquals(entry.Value.Soldier, soldier))
                {
                    captor = entry.Key;
                    found = true;
                    break;
                }
            }
            if (found)
            {
                Holds.Remove(captor);
            }
        }

        private static bool CaptorLive(EnemyAI captor)
            => captor != null && !captor.isEnemyDead && captor.NetworkObject != null && captor.NetworkObject.IsSpawned;

        private static bool TryGetHold(EnemyAI captor, EnemyAI soldier, out BlacksiteSoldierAI held)
        {
            held = null;
            // Succeeds only on the server, only for the exact recorded pair, and only while the
            // soldier still reports this captor's id.
            if (!BlacksiteVanillaMonsters.Authority() || captor == null
                || !Holds.TryGetValue(captor, out Hold hold) || !ReferenceEquals(hold.Soldier, soldier)
                || hold.Soldier == null || !hold.Soldier.PredatorHeldBy(hold.CaptorId))
            {
                return false;
            }
            held = hold.Soldier;
            return true;
        }

        private static bool KillHeld(EnemyAI captor, BlacksiteSoldierAI held)
        {
            // Damage of 1000 is applied once, unless the soldier is already dead. The result
            // checks either death flag, so a hit that fails to kill returns false.
            const int exactKill = 1000;
            if (!held.isEnemyDead && !held.ReplicatedDead)
            {
                held.ApplyVanillaMonsterDamage(captor, exactKill);
            }
            return held.isEnemyDead || held.ReplicatedDead;
        }

        private static void EndHold(EnemyAI captor, Hold hold, string reason)
        {
            // The entry is removed first. The soldier's stage is reset to None only if it still
            // names this captor's id; a soldier recording another id is left alone.
            Holds.Remove(captor);
            BlacksiteSoldierAI held = hold.Soldier;
            if (held == null)
            {
                return;
            }
            if (held.PredatorHeldBy(hold.CaptorId))
            {
                held.SetPredatorHoldServer(0, BlacksitePredatorHoldStage.None);
            }
            Log(held, captor, reason);
        }

        private static void Log(BlacksiteSoldierAI soldier, EnemyAI captor, string what)
        {
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Monster",
                    $"predator {what} member={soldier.MemberIndex}, captor={(captor != null ? captor.GetType().Name : "destroyed")}, " +
                    $"dead={soldier.isEnemyDead || soldier.ReplicatedDead}.");
            }
        }

        /// <summary>
        /// Holds one entry per captor.
        /// </summary>
        private static readonly Dictionary<EnemyAI, Hold> Holds = new Dictionary<EnemyAI, Hold>();
        private static readonly List<EnemyAI> Ending = new List<EnemyAI>();
        /// <summary>
        /// Stored by value; its fields are set once at capture and never changed in place.
        /// </summary>
        private struct Hold
        {
            internal BlacksiteSoldierAI Soldier;
            internal ulong CaptorId;
        }
    }
}
