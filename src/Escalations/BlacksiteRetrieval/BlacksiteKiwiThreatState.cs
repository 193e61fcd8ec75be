using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Whether a Giant Sapsucker is hostile to the Blacksite soldiers, kept as a latch that stays hot for a while
/// after its last cause. The causes are polled: a living soldier as the bird's attacking or watching threat and,
/// while the bird is chasing, a living soldier in its egg-thief list or one standing right beside it. A notified
/// attack heats the latch as well. While the latch is cold, the eggs and the nest are offered as hazard discs.
/// </summary>
internal static class BlacksiteKiwiThreatState
{
    private const float PollSeconds = 0.32f;

    private const int ChaseState = 2;

    private static readonly FieldInfo WatchingThreatField = AccessTools.Field(typeof(GiantKiwiAI), "watchingThreat");

    private static readonly FieldInfo AttackingThreatField = AccessTools.Field(typeof(GiantKiwiAI), "attackingThreat");

    private static readonly FieldInfo SeenThreatsHoldingEggField = AccessTools.Field(typeof(GiantKiwiAI), "seenThreatsHoldingEgg");

    private static readonly Dictionary<GiantKiwiAI, Latch> Latches = new Dictionary<GiantKiwiAI, Latch>();

    private static readonly BlacksiteChangeGate LatchGate = new BlacksiteChangeGate();

    internal static void Reset()
    {
        Latches.Clear();
        LatchGate.Reset();
    }

    internal static bool IsHostile(EnemyAI enemy)
    {
        // The null check after the type test catches a destroyed bird that Unity compares equal to
        // null.
        if (enemy is not GiantKiwiAI bird || bird == null) return false;
        Latch latch = Resolve(bird);
        if (latch == null) return false;
        // Every query polls, but the causes are sampled at most once every 0.32 s; cooling is
        // checked on every call.
        Evaluate(bird, latch);
        return latch.Hot;
    }

    internal static bool IsAvoided(EnemyAI enemy)
    {
        return enemy is GiantKiwiAI && !IsHostile(enemy);
    }

    /// <summary>Heat the latch from the Harmony attack notification.</summary>
    internal static void NotifyAttacked(EnemyAI enemy)
    {
        if (enemy is not GiantKiwiAI bird || bird == null) return;
        Latch latch = Resolve(bird);
        if (latch == null) return;
        Refresh(bird, latch, "damaged");
    }

    /// <summary>One cold disc per egg plus the nest; none while the bird is dead, inactive or hostile.</summary>
    internal static int ColdDiscCount(EnemyAI enemy)
    {
        // A hostile bird offers no discs, so soldiers are steered off its eggs and nest only while
        // it is calm.
        if (enemy is not GiantKiwiAI bird || bird == null || bird.isEnemyDead || !bird.isActiveAndEnabled || IsHostile(bird)) return 0;
        // The nest always adds one disc, so a bird with no eggs still returns 1.
        return EggCount(bird) + 1;
    }

    /// <summary>The cold discs: the eggs, then the nest.</summary>
    internal static BlacksiteHazardFootprint ColdDisc(EnemyAI enemy, int index)
    {
        // The cast assumes a GiantKiwiAI and an index below ColdDiscCount; the last index is the
        // nest.
        GiantKiwiAI bird = (GiantKiwiAI)enemy;
        if (index < EggCount(bird))
        {
            return EggFootprint(bird, bird.eggs[index]);
        }
        // A default footprint stands for a missing nest; EggFootprint does the same for a held,
        // enemy-held or deactivated egg.
        if (bird.birdNest == null) return default;
        return new BlacksiteHazardFootprint(bird.birdNest, bird, BlacksiteHazardFootprintKind.Nest,
            bird.birdNest.transform.position, BlacksiteHazardPolicy.NestFootprintRadius(bird.protectNestRadius));
    }

    private static int EggCount(GiantKiwiAI bird)
    {
        return bird.eggs == null ? 0 : bird.eggs.Count;
    }

    private static BlacksiteHazardFootprint EggFootprint(GiantKiwiAI bird, KiwiBabyItem egg)
    {
        if (egg == null || egg.isHeld || egg.isHeldByEnemy || egg.deactivated) return default;
        return new BlacksiteHazardFootprint(egg, bird, BlacksiteHazardFootprintKind.Egg,
            egg.transform.position, 4.45f);
    }

    private static Latch Resolve(GiantKiwiAI bird)
    {
        // Destroyed birds compare equal to null but stay as keys, so they are dropped before a
        // latch is looked up or made.
        PruneDeadBirds();
        if (!Latches.TryGetValue(bird, out Latch latch))
        {
            latch = new Latch();
            Latches[bird] = latch;
        }
        return latch;
    }

    private static void PruneDeadBirds()
    {
        if (Latches.Count == 0) return;
        List<GiantKiwiAI> stale = null;
        foreach (KeyValuePair<GiantKiwiAI, Latch> entry in Latches)
        {
            if (entry.Key != null) continue;
            (stale ?? (stale = new List<GiantKiwiAI>())).Add(entry.Key);
        }
        if (stale == null) return;
        for (int index = 0; index < stale.Count; index++)
        {
            Latches.Remove(stale[index]);
        }
    }

    private static void Evaluate(GiantKiwiAI bird, Latch latch)
    {
        float now = Time.time;
        if (now >= latch.NextPollAt)
        {
            latch.NextPollAt = now + PollSeconds;
            string polled = PolledCause(bird);
            if (polled != null) Refresh(bird, latch, polled);
        }

        if (!latch.Hot) return;
        // A chasing bird never cools, even after its 12 s window has passed.
        if (bird.currentBehaviourStateIndex == ChaseState) return;
        // Outside the chase the latch cools once its hot window has run out.
        if (now < latch.HotUntil) return;
        latch.Hot = false;
        latch.Cause = "cooled";
        Report(bird, latch);
        // On cooling, thieves that are dead or no longer stand on an egg are cleared so the next
        // poll does not heat the latch again at once.
        PruneEggThieves(bird);
    }

    /// <summary>
    /// Drops egg thieves that are destroyed, and soldiers that are dead or no longer stand on an egg, from the
    /// bird's egg-thief list. Server only.
    /// </summary>
    private static void PruneEggThieves(GiantKiwiAI bird)
    {
        if (!BlacksiteVanillaMonsters.Authority()) return;

        IList thieves = SeenThreatsHoldingEggField?.GetValue(bird) as IList;
        if (thieves == null || thieves.Count == 0) return;

        for (int index = thieves.Count - 1; index >= 0; index--)
        {
            if (thieves[index] is not Transform candidate || candidate == null)
            {
                thieves.RemoveAt(index);
                continue;
            }
            // A thief that is not a soldier is left in the list; only soldiers are checked.
            BlacksiteSoldierAI soldier = candidate.GetComponentInParent<BlacksiteSoldierAI>();
            if (soldier == null) continue;
            if (!BlacksiteVanillaMonsters.Living(soldier) || !StandsOnAnEgg(bird, soldier.transform.position))
            {
                BlacksiteKiwiThreatPatches.PruneLiveSoldier(bird, candidate);
            }
        }
    }

    private static bool StandsOnAnEgg(GiantKiwiAI bird, Vector3 point)
    {
        int eggs = EggCount(bird);
        for (int index = 0; index < eggs; index++)
        {
            // A radius of 0 tests the point against the 4.45 m egg disc alone, with no margin.
            if (EggFootprint(bird, bird.eggs[index]).Contains(point, 0f)) return true;
        }
        return false;
    }

    /// <summary>
    /// The polled causes: a living soldier as the attacking or watching threat, and, while the bird is chasing,
    /// a living soldier in the egg-thief list or one within 2.04 m of the bird.
    /// </summary>
    private static string PolledCause(GiantKiwiAI bird)
    {
        if (IsOurs(ThreatTransform(AttackingThreatField, bird))) return "attacking";
        // The watching threat is reported as "attacking" too, so both causes share one reason in
        // the diagnostics.
        if (IsOurs(ThreatTransform(WatchingThreatField, bird))) return "attacking";
        if (IsOurs(bird.watchingThreatTransform)) return "attacking";

        // Egg thieves and cornering soldiers count only while the bird is chasing.
        if (bird.currentBehaviourStateIndex != ChaseState) return null;

        if (SeenThreatsHoldingEggField?.GetValue(bird) is IList thieves)
        {
            for (int index = 0; index < thieves.Count; index++)
            {
                if (IsOurs(thieves[index] as Transform)) return "eggThief";
            }
        }

        // A living soldier right beside the bird corners it.
        List<BlacksiteSoldierAI> soldiers = BlacksiteVanillaMonsters.LivingSoldiers();
        for (int index = 0; index < soldiers.Count; index++)
        {
            if (Vector3.Distance(soldiers[index].transform.position, bird.transform.position) <= 2.04f) return "cornered";
        }
        return null;
    }

    private static Transform ThreatTransform(FieldInfo field, GiantKiwiAI bird)
    {
        return field?.GetValue(bird) is IVisibleThreat threat ? threat.GetThreatTransform() : null;
    }

    private static bool IsOurs(Transform candidate)
    {
        return candidate != null && BlacksiteVanillaMonsters.Living(candidate.GetComponentInParent<BlacksiteSoldierAI>());
    }

    private static void Refresh(GiantKiwiAI bird, Latch latch, string cause)
    {
        // Every cause pushes the hot window 12 s past now; a poll found every 0.32 s keeps
        // extending it.
        latch.HotUntil = Time.time + 12f;
        // Only a cold-to-hot change or a new cause is reported, so repeated refreshes with the
        // same cause do not log.
        bool crossing = !latch.Hot || !string.Equals(latch.Cause, cause, System.StringComparison.Ordinal);
        latch.Hot = true;
        latch.Cause = cause;
        if (crossing) Report(bird, latch);
    }

    private static void Report(GiantKiwiAI bird, Latch latch)
    {
        if (!BlacksiteDiagnostics.Enabled) return;
        int id = bird.GetInstanceID();
        string reason = (latch.Hot ? "hot|" : "cold|") + latch.Cause;
        // The gate drops a reason already reported for this bird, so only changes in state or
        // cause reach the log.
        if (!LatchGate.ShouldReport(id, reason, out _)) return;
        float left = latch.Hot ? Mathf.Max(0f, latch.HotUntil - Time.time) : 0f;
        BlacksiteDiagnostics.Log("KiwiThreat",
            $"bird={id}, latch={(latch.Hot ? "hot" : "cold")}, cause={latch.Cause}, hostileFor={left:0.0}");
    }

    private sealed class Latch
    {
        internal bool Hot;
        internal float HotUntil;
        internal float NextPollAt;
        internal string Cause = "none";
    }
}
