/*
 * Decides which enemies act as area hazards for the soldier squad and turns them into disc-shaped
 * footprints. PublishRows refreshes hazard rows in the world model for hazards within 40 m of any
 * squad member, stamping them with now, and forgets hazard rows not stamped in that pass.
 * LiveDiscs reads those rows back into a shared list of live footprints, and
 * LaneCrossesOccupiedDisc uses that list to test shot lanes. Nearby and NestBlocksLanding instead
 * query the spawned enemy list directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteHazardAwareness
{
    /// <summary>
    /// A shared buffer that LiveDiscs clears and refills on every call. Callers must finish with
    /// one result before calling again.
    /// </summary>
    private static readonly List<BlacksiteHazardFootprint> Discs = new();

    internal static bool IsHazard(EnemyAI enemy)
    {
        // Slime and hive footprint kinds count as hazards, as does any enemy the kiwi threat state
        // marks as avoided.
        var capability = BlacksiteMonsterCapabilities.For(enemy);
        return capability.Footprint == BlacksiteHazardFootprintKind.Slime
               || capability.Footprint == BlacksiteHazardFootprintKind.Hive
               || BlacksiteKiwiThreatState.IsAvoided(enemy);
    }

    internal static bool TryGetFlood(out BlacksiteHazardFootprint water)
    {
        // The out value is always assigned. HasValue tells whether a flood footprint exists.
        water = BlacksiteHazardFootprint.ForFlood(TimeOfDay.Instance);
        return water.HasValue;
    }

    internal static bool IsProtectedEgg(Component item)
    {
        return item != null && item.GetComponent<KiwiBabyItem>() != null;
    }

    internal static bool ExcludeFromRifleTargets(EnemyAI enemy)
    {
        return BlacksiteThreatAdapterRegistry.WeaponsExcludedFor(enemy);
    }

    internal static Vector3 HivePosition(EnemyAI enemy)
    {
        // Bees with a hive are located at the hive. Every other enemy, including hiveless bees,
        // uses its own position.
        return enemy is RedLocustBees swarm && swarm.hive != null
            ? swarm.hive.transform.position
            : enemy.transform.position;
    }

    internal static BlacksiteHazardFootprint OwnDisc(EnemyAI hazard)
    {
        // Only bees and coil enemies have their own disc. All others get a default footprint,
        // which callers test through HasValue.
        if (hazard is RedLocustBees swarm)
        {
            return BlacksiteHazardFootprint.ForHive(swarm);
        }

        return hazard is SpringManAI coil
            ? BlacksiteHazardFootprint.ForCoil(coil)
            : default;
    }

    private static bool Covers(EnemyAI hazard, Vector3 point, float radius)
    {
        // An own disc must contain the point with the given margin and also be live. Enemies
        // without one are tested against each of their kiwi cold discs instead.
        var own = OwnDisc(hazard);
        if (own.HasValue)
        {
            return own.Contains(point, radius) && own.Live;
        }

        for (int i = 0, count = BlacksiteKiwiThreatState.ColdDiscCount(hazard); i < count; i++)
        {
            if (BlacksiteKiwiThreatState.ColdDisc(hazard, i).Contains(point, radius))
            {
                return true;
            }
        }

        return false;
    }

    internal static EnemyAI Nearby(
        Vector3 point,
        float radius,
        System.Func<EnemyAI, bool> accept = null)
    {
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies == null)
        {
            return null;
        }

        // The radius is capped at 40 m. The slime test uses 0.7 m less, floored at 0, so a radius
        // of 3 checks slimes at 2.3.
        radius = Mathf.Min(radius, 40f);
        var slimeRadius = Mathf.Max(0f, radius - 0.7f);
        EnemyAI firstMatch = null;
        foreach (var enemy in enemies)
        {
            if (enemy == null
                || enemy.isEnemyDead
                || !enemy.isActiveAndEnabled)
            {
                continue;
            }

            // An accepted slime is returned at once, even if another hazard was already matched
            // earlier in the list.
            if (enemy is BlobAI)
            {
                if (enemy is not BlobAI slime
                    || !BlacksiteHazardFootprint.Near(slime, point, slimeRadius)
                    || (accept != null && !accept(slime)))
                {
                    continue;
                }

                return slime;
            }

            // With no accept filter, coil enemies are skipped and the first covering enemy is
            // returned. With a filter, the first accepted match is kept while scanning continues
            // in case a slime matches later.
            if (firstMatch != null
                || (accept == null && enemy is SpringManAI)
                || !Covers(enemy, point, radius))
            {
                continue;
            }

            if (accept == null)
            {
                return enemy;
            }

            if (accept(enemy))
            {
                firstMatch = enemy;
            }
        }

        return firstMatch;
    }

    internal static void PublishRows(
        BlacksiteWorldModel world,
        IReadOnlyList<BlacksiteSoldierAI> members,
        float now)
    {
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies != null)
        {
            for (var i = 0; i < enemies.Count; i++)
            {
                var hazard = enemies[i];
                if (hazard == null || hazard.isEnemyDead || !hazard.isActiveAndEnabled)
                {
                    continue;
                }

                // Bees and coil enemies skip the IsHazard test but are published only while their
                // own disc is live. Other enemies must pass IsHazard.
                var requiresDamage = hazard is RedLocustBees
                                     || hazard is SpringManAI;
                if (!requiresDamage && !IsHazard(hazard))
                {
                    continue;
                }

                if (!NearSquad(hazard, members))
                {
                    continue;
                }

                // A husked hive cannot hurt or threaten us; do not draw a
                // permanent no-go ring around it.
                if (requiresDamage && !OwnDisc(hazard).Live)
                {
                    continue;
                }

                world.Live(
                    hazard.NetworkObjectId,
                    hazard,
                    BlacksiteWorldClass.Hazard,
                    HivePosition(hazard),
                    hazard.isOutside,
                    now);
            }
        }

        var rows = world.Rows;
        // The sweep compares SeenAt with now exactly. Any hazard row not stamped by Live in this
        // pass is forgotten, so rows only persist while the same now value is passed to Live.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (rows[i].Class == BlacksiteWorldClass.Hazard && rows[i].SeenAt != now)
            {
                world.Forget(rows[i].Key);
            }
        }
    }

    internal static List<BlacksiteHazardFootprint> LiveDiscs(BlacksiteWorldModel world)
    {
        Discs.Clear();
        if (world == null)
        {
            return Discs;
        }

        var rows = world.Rows;
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].Class != BlacksiteWorldClass.Hazard
                || rows[i].Subject is not EnemyAI enemy
                || enemy == null)
            {
                continue;
            }

            // A kiwi contributes one disc per cold disc, possibly none. Every other hazard
            // contributes one disc, and slimes use a fixed 4.65 m footprint.
            var discCount = enemy is GiantKiwiAI
                ? BlacksiteKiwiThreatState.ColdDiscCount(enemy)
                : 1;
            for (var discIndex = 0; discIndex < discCount; discIndex++)
            {
                BlacksiteHazardFootprint footprint;
                if (enemy is BlobAI slime)
                {
                    footprint = BlacksiteHazardFootprint.ForSlime(
                        slime,
                        4.65f);
                }
                else if (enemy is GiantKiwiAI)
                {
                    footprint = BlacksiteKiwiThreatState.ColdDisc(enemy, discIndex);
                }
                else
                {
                    footprint = OwnDisc(enemy);
                }

                // Footprints without a value, or not live, are dropped.
                if (footprint.HasValue && footprint.Live)
                {
                    Discs.Add(footprint);
                }
            }
        }

        return Discs;
    }

    internal static bool LaneCrossesOccupiedDisc(
        BlacksiteWorldModel world,
        IReadOnlyList<BlacksiteSoldierAI> members,
        BlacksiteSoldierAI shooter,
        Vector3 origin,
        Vector3 end)
    {
        // Returns true only when the segment comes within 0.35 m of a live disc that also holds a
        // living squad member other than the shooter.
        var discs = LiveDiscs(world);
        for (var d = 0; d < discs.Count; d++)
        {
            var disc = discs[d];
            if (!disc.Crosses(origin, end, 0.35f))
            {
                continue;
            }

            for (var m = 0; m < members.Count; m++)
            {
                if (members[m] != null
                    && members[m] != shooter
                    && !members[m].isEnemyDead
                    && disc.Contains(
                        members[m].transform.position,
                        0.35f))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool NearSquad(
        EnemyAI hazard,
        IReadOnlyList<BlacksiteSoldierAI> members)
    {
        // A hazard counts when any non-null member is within 40 m by the InRange rules.
        for (var i = 0; i < members.Count; i++)
        {
            if (members[i] != null
                && InRange(hazard, members[i].transform.position, 40f))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool InRange(EnemyAI hazard, Vector3 point, float range)
    {
        var rangeSqr = range * range;
        // Non-kiwi enemies are measured from HivePosition. A kiwi is in range only through its
        // nest or one of its eggs, never by the bird's own position.
        if (hazard is not GiantKiwiAI kiwi)
        {
            return (HivePosition(hazard) - point).sqrMagnitude <= rangeSqr;
        }

        if (kiwi.birdNest != null && (kiwi.birdNest.transform.position - point).sqrMagnitude <= rangeSqr)
        {
            return true;
        }

        if (kiwi.eggs != null)
        {
            for (var i = 0; i < kiwi.eggs.Count; i++)
            {
                if (kiwi.eggs[i] != null
                    && (kiwi.eggs[i].transform.position - point).sqrMagnitude <= rangeSqr)
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static float NestAvoidMetres(EnemyAI enemy)
    {
        // Adds 12 m to the policy's nest radius; if the policy returned 8, a landing must be at
        // least 20 m away. Non-kiwi enemies give 0.
        return enemy is GiantKiwiAI kiwi && kiwi != null
            ? BlacksiteHazardPolicy.NestFootprintRadius(kiwi.protectNestRadius)
                + 12f
            : 0f;
    }

    internal static bool NestBlocksLanding(Vector3 origin, out string reason)
    {
        reason = null;
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies == null)
        {
            return false;
        }

        foreach (var enemy in enemies)
        {
            // The first living kiwi with a nest whose 3D distance to origin is under its avoid
            // distance blocks the landing, and the message records both distances.
            if (enemy is not GiantKiwiAI kiwi
                || kiwi == null
                || enemy.isEnemyDead
                || kiwi.birdNest == null)
            {
                continue;
            }

            var avoidMetres = NestAvoidMetres(kiwi);
            var distance = Vector3.Distance(origin, kiwi.birdNest.transform.position);
            if (distance >= avoidMetres)
            {
                continue;
            }

            reason = $"sapsucker nest guard ring at {distance:0.0}m of {avoidMetres:0.0}m";
            return true;
        }

        return false;
    }
}
