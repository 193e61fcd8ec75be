using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteThreatAdapterRegistry
{
    /// <summary>
    /// Bodies at least this tall measure as Giant, and a Giant profile with no measured body
    /// defaults to exactly this height.
    /// </summary>
    internal const float GiantBodyHeight = 3.5f;

    /// <summary>
    /// Bit flags packed by ClassFacts; the cache compares the whole byte, so each fact needs its
    /// own distinct bit.
    /// </summary>
    private const byte FactButlerHostile = 1 << 0;
    private const byte FactKiwiHostile = 1 << 1;
    private const byte FactRiding = 1 << 2;
    private const byte FactGaveUp = 1 << 3;

    private static readonly BlacksiteWarningFireMemo WarningFire = new();
    private static readonly BlacksiteFutileDamageMemo FutileDamage = new();

    /// <summary>
    /// Fills the class and state without measuring a body. On a null enemy it returns false, with
    /// state Dead and a default class.
    /// </summary>
    internal static bool DescribeClass(
        EnemyAI? enemy,
        BlacksiteSoldierAI observer,
        out BlacksiteThreatClass threatClass,
        out BlacksiteThreatState state)
    {
        threatClass = default;
        state = BlacksiteThreatState.Dead;
        if (enemy == null)
            return false;

        state = ObserveState(enemy);
        threatClass = Describe(enemy);
        return true;
    }

    // The cheap descriptor never searches the scene — a floor any prefab has,
    // which is what most enemies are handed here. A measured body gives the
    // descriptor the two facts a prefab can only approximate: how tall it
    // stands, and where the floor is under it. Called only when a body is
    // actually reacted to, so "what it stands on" rides the reaction path
    // rather than the per-contact pass.
    internal static void MeasureBody(EnemyAI? enemy, Collider? collider, float observerFloorY,
        ref BlacksiteThreatClass threatClass)
    {
        if (enemy == null || collider == null) return;
        var bounds = collider.bounds;
        // A degenerate zero-size collider gives no usable evidence, so the prefab's descriptor
        // stands unchanged.
        if (bounds.size.sqrMagnitude <= 0.000001f) return;
        var height = bounds.size.y;
        // Radius is half the wider horizontal extent: bounds 2 x 3 x 1 give radius 1.
        var radius = Mathf.Max(bounds.size.x, bounds.size.z) * 0.5f;
        var groundedY = GroundUnder(bounds, observerFloorY);
        // The prefab answers first; a prefab that hasn't decided gets the
        // body's own evidence.
        var profile = threatClass.Profile;
        // Body evidence only fills an undecided profile. The tests run in order, so a tall body
        // reads as Giant even if it also floats.
        if (profile == BlacksiteBodyProfile.None)
        {
            if (height >= GiantBodyHeight)
                profile = BlacksiteBodyProfile.Giant;
            else if (bounds.center.y - groundedY > 1.7f)
                profile = BlacksiteBodyProfile.Flyer;
            else if (height <= 0.7f)
                profile = BlacksiteBodyProfile.GroundCrawler;
        }
        // The struct is readonly, so measurement rebuilds it, keeping every capability field and
        // replacing only profile and geometry.
        threatClass = new BlacksiteThreatClass(
            profile, radius, height, groundedY,
            threatClass.WeaponsExcluded,
            threatClass.ReactionRange, threatClass.ReactionConeDegrees, threatClass.ReactionIsWatch,
            threatClass.Support, threatClass.EngagementRefused, threatClass.Stunnable);
    }

    /// <summary>
    /// The overload without a collider never measures, so GroundedY stays the prefab's own y.
    /// </summary>
    internal static bool TryDescribe(
        EnemyAI? enemy,
        BlacksiteSoldierAI observer,
        out BlacksiteThreatClass threatClass,
        out BlacksiteThreatState state)
        => TryDescribe(enemy, observer, null, 0f, out threatClass, out state);

    internal static bool TryDescribe(
        EnemyAI? enemy,
        BlacksiteSoldierAI observer,
        Collider? collider,
        float observerFloorY,
        out BlacksiteThreatClass threatClass,
        out BlacksiteThreatState state)
    {
        if (!DescribeClass(enemy, observer, out threatClass, out state))
            return false;
        if (collider != null)
            MeasureBody(enemy, collider, observerFloorY, ref threatClass);
        return true;
    }

    // The gated form. The capability descriptor is a stable function of the
    // prefab and the region's live state, so the per-soldier reaction pass
    // must only recompute it when one of those actually moved — the region's
    // generation, or a class fact that can change WITHIN a generation (a
    // butler's hostility, a giant kiwi's riding perch, a crawler's ceiling
    // grip). The observation itself stays per-soldier truth: state, observer
    // bound and measured body are read fresh every call.
    internal static bool Cached(
        ref BlacksiteThreatDescriptionCache cache,
        EnemyAI? enemy,
        BlacksiteSoldierAI observer,
        Collider? collider,
        float observerFloorY,
        out BlacksiteThreatClass threatClass,
        out BlacksiteThreatState state)
    {
        threatClass = default;
        state = BlacksiteThreatState.Dead;
        // A null enemy clears the cache so a later contact cannot be served a stale class.
        if (enemy == null)
        {
            cache.Invalidate();
            return false;
        }
        // State is read before the cache check because it must stay fresh even when the class
        // comes from the cache.
        state = ObserveState(enemy);
        var facts = ClassFacts(enemy);
        // The cache holds the unmeasured class, so the body is measured on every call, hit or not.
        if (!cache.TryGet(enemy, facts, out threatClass))
        {
            threatClass = Describe(enemy);
            cache.Store(enemy, threatClass, facts);
        }
        if (collider != null)
            MeasureBody(enemy, collider, observerFloorY, ref threatClass);
        return true;
    }

    internal static bool WeaponsExcludedFor(EnemyAI? enemy)
        => WeaponsExcludedByClassFor(enemy) || GaveUpOn(enemy) || IsEscortObjective(enemy);

    internal static bool IsEscortObjective(EnemyAI? enemy)
        => BlacksiteMonsterCapabilities.For(enemy).EscortObjective;

    internal static bool EngagementRefusedFor(EnemyAI? enemy)
        => BlacksiteMonsterCapabilities.For(enemy).EngagementRefused;

    /// <summary>
    /// A missing enemyType counts as stunnable; only an explicit canBeStunned false makes a body
    /// unstunnable.
    /// </summary>
    internal static bool Stunnable(EnemyAI? enemy)
        => enemy != null && (enemy.enemyType == null || enemy.enemyType.canBeStunned);

    internal static bool IsAttackable(EnemyAI? enemy)
        => enemy != null && !enemy.isEnemyDead && !WeaponsExcludedFor(enemy)
           && !EngagementRefusedFor(enemy);

    // The per-soldier weapon gate. A refused body is refused on the BATON:
    // vanilla Mimic documents hit() as "Only called by the player. Useless to
    // other enemies" and damages only its own player hitbox, so a squad that
    // skipped it would commit the whole squad to a closed ring it can never
    // win. The rifle is answerable only through the squad's announced warning
    // fire — the reaction stops one full burst away, every soldier opens on
    // the same closed window, and a closed window or a non-response is the
    // structural terminal, counted here rather than in one soldier's memory.
    internal static bool IsAttackableBy(EnemyAI? enemy, BlacksiteSoldierAI? soldier)
        => IsAttackable(enemy)
           && (soldier == null || !soldier.UsesBaton
               || (BlacksiteMonsterCapabilities.HittableBy(enemy) & BlacksiteWeaponReach.Baton) != 0)
           || WarningFireOpen(enemy, soldier);

    internal static bool WarningFireOpen(EnemyAI? enemy, BlacksiteSoldierAI? soldier)
    {
        // Warning fire applies only to a refused, spawned, live, non-excluded contact, and only to
        // a rifle member whose hands are free of objective and cargo.
        if (!EngagementRefusedFor(enemy) || soldier == null || soldier.UsesBaton
            || !TryContactKey(enemy, out var contact) || enemy!.isEnemyDead
            || WeaponsExcludedFor(enemy) || soldier.IsObjectiveCarrier
            || soldier.HasOccupiedCargoHands)
        {
            return false;
        }
        // The window is the space of SQUAD words: the opening and BOTH
        // closing holds publish under the same squad id, so the member that
        // spent the burst still reads its own window as shut when the reflex
        // returns a frame later. A closed window, or a member whose own burst
        // is still draining, holds its aim and every fire input: the rifle
        // stays down through avoidance the same way it does on a player doll,
        // and the move freeze covers its legs. No window runs the evidence-
        // gated windup behind the warning-fire speech; it always commits to
        // the first burst, so it puts its own rounds through the gate as it
        // does.
        if (WarningFire.MayFire(contact, soldier.NetworkObjectId, soldier.SquadId))
            return true;
        // Outside the open window, a member already firing a burst keeps its gate until the squad
        // records an attack from this contact.
        return !WarningFire.WasAttacked(contact, soldier.SquadId)
               && soldier.IsFiringBurstAt(enemy);
    }

    internal static void NoteWarningBurst(EnemyAI? enemy, BlacksiteSoldierAI? soldier)
    {
        if (!EngagementRefusedFor(enemy) || soldier == null
            || !TryContactKey(enemy, out var contact))
        {
            return;
        }
        // RecordBurst returns this member's burst count; two spend the warning fire, as the log
        // line states.
        var burst = WarningFire.RecordBurst(contact, soldier.NetworkObjectId);
        if (BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.Log(
                "MonsterAdapter",
                "warning burst " + burst + "/" + 2
                + " member=" + soldier.MemberIndex
                + " at " + ContactName(enemy) + "#" + contact
                + (burst >= 2
                    ? "; warning fire spent, this member evades it from here."
                    : "."));
        }
    }

    internal static void NoteRefusedContactAttack(EnemyAI? enemy, BlacksiteSoldierAI? victim)
    {
        if (!EngagementRefusedFor(enemy) || victim == null
            || !TryContactKey(enemy, out var contact))
        {
            return;
        }
        // RecordAttack returning false means no new state was recorded, so nothing is logged.
        if (!WarningFire.RecordAttack(contact, victim.SquadId))
            return;
        if (BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.Log(
                "MonsterAdapter",
                ContactName(enemy) + "#" + contact + " attacked member="
                + victim.MemberIndex + "; the squad's warning fire is closed and its rifles evade it.");
        }
    }

    internal static void ResetWarningFire() => WarningFire.Reset();

    /// <summary>
    /// Callers must pass a non-null enemy; the null-forgiving operator only silences the warning.
    /// </summary>
    private static string ContactName(EnemyAI? enemy)
        => enemy!.enemyType != null ? enemy.enemyType.enemyName : enemy.GetType().Name;

    internal static bool WeaponsExcludedByClassFor(EnemyAI? enemy)
        => BlacksiteMonsterCapabilities.HittableBy(enemy) == BlacksiteWeaponReach.None;

    // The weapons-excluded memory, keyed by the contact's tracked network
    // identity: any weapon class stops returning hits from a body that has
    // spent its HP, so the third damage attempt retires it everywhere it is
    // described, not on one soldier. Byte range and ring shape are frozen (they
    // live in the region sim), so every soldier answers the question the same
    // way within a tick.
    internal static bool GaveUpOn(EnemyAI? enemy)
        => FutileDamage.TrackedCount != 0 && TryContactKey(enemy, out var instance)
           && FutileDamage.IsExcluded(instance);

    // Feeds every attack source (baton, rifle single shot, rifle burst) one
    // question: did a hit move a tracked contact's visibly corporeal health?
    internal static void ObserveDamageAttempt(EnemyAI? enemy, int healthBefore, int healthAfter, string weapon)
    {
        // Refused and unspawned bodies are not tracked here; refused bodies go through the
        // warning-fire memo instead.
        if (enemy == null || enemy.isEnemyDead || EngagementRefusedFor(enemy)
            || !TryContactKey(enemy, out var instance))
        {
            return;
        }
        // RecordHit returns true only on the hit that retires the contact. The log describes that
        // as three hits with unchanged health.
        var gaveUp = FutileDamage.RecordHit(instance, healthBefore, healthAfter);
        if (!gaveUp)
            return;
        if (BlacksiteDiagnostics.Enabled
            && BlacksiteDiagnostics.AllowRateLimited("monster.giveup." + instance, 30f)
            && BlacksiteDiagnostics.AllowLine())
        {
            BlacksiteDiagnostics.Log(
                "MonsterAdapter",
                "giving up on " + (enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.GetType().Name)
                + "#" + instance + ": " + 3
                + " hits, hp unchanged at " + healthAfter + " (weapon=" + weapon
                + "); this instance is weapons-excluded for the rest of the round.");
        }
    }

    internal static void ResetFutileDamage() => FutileDamage.Reset();

    private static bool TryContactKey(EnemyAI? enemy, out ulong contact)
    {
        contact = 0;
        // Only spawned network objects have a stable id that every soldier shares, so unspawned
        // enemies get no key.
        if (enemy == null || enemy.NetworkObject == null || !enemy.NetworkObject.IsSpawned)
            return false;
        contact = enemy.NetworkObject.NetworkObjectId;
        return true;
    }

    // One combat-truth answer for every gate and evidenced decision in the
    // squad (kiwi bound, weapon class watch, evading candidates). Deliberately
    // not a behaviourStateIndex switch: butler patrol is state 1 with
    // inSpecialAnimation held true, and the kiwi's bound holds state 2/3 with
    // stunNormalizedTimer >= 0 forever while unavoided.
    internal static BlacksiteThreatState ObserveState(EnemyAI? enemy)
        => enemy == null
            ? BlacksiteThreatState.Dead
            : ObserveState(enemy, BlacksiteVanillaMonsters.CaptureVictim(enemy));

    // Same evidence arithmetic for callers that already walked the region
    // array and hold the carried-soldier index (object identity), so the
    // per-contact pass never linear-scans a soldier per observer.
    private static BlacksiteThreatState ObserveState(EnemyAI? enemy, BlacksiteSoldierAI? captive)
    {
        // The checks are ordered by priority: death, then capture, ceiling grip, class hostility
        // and stun, before any movement-based state.
        if (enemy == null || enemy.isEnemyDead)
            return BlacksiteThreatState.Dead;
        if (BlacksiteVanillaMonsters.HasNativePlayerCapture(enemy))
            return BlacksiteThreatState.AttachedToPlayer;
        if (captive != null)
            return BlacksiteThreatState.AttachedToAlly;
        if (enemy is CentipedeAI { clingingToCeiling: true })
            return BlacksiteThreatState.CeilingHeld;
        if (enemy is ButlerEnemyAI && enemy.currentBehaviourStateIndex == 2)
            return BlacksiteThreatState.Hostile;
        // The hostile kiwi is read before the stun, since its bound holds the stun timer.
        if (enemy is GiantKiwiAI && !BlacksiteKiwiThreatState.IsAvoided(enemy))
            return BlacksiteThreatState.Hostile;
        // A butler's special animation is its patrol, not a stun.
        if (enemy.stunNormalizedTimer >= 0f || enemy.inSpecialAnimation && enemy is not ButlerEnemyAI)
            return BlacksiteThreatState.Stunned;
        if (enemy.movingTowardsTargetPlayer || enemy.moveTowardsDestination)
            return BlacksiteThreatState.Chasing;
        if (enemy.currentBehaviourStateIndex > 0)
            return BlacksiteThreatState.Searching;
        return BlacksiteThreatState.Idle;
    }

    // The evidence a class description folds in beyond the region generation,
    // packed as one byte for the cache's change check. Each bit covers a fact
    // that flips inside a generation without the generation moving (README:
    // the kiwi's riding perch and avoided re-arm are pose/state, the butler's
    // hostility its behaviour state, the crawler's ceiling grip a bit).
    private static byte ClassFacts(EnemyAI enemy)
    {
        byte facts = 0;
        if (enemy is ButlerEnemyAI && enemy.currentBehaviourStateIndex == 2)
            facts |= FactButlerHostile;
        if (enemy is GiantKiwiAI && !BlacksiteKiwiThreatState.IsAvoided(enemy))
            facts |= FactKiwiHostile;
        // The FactRiding bit is set by the centipede's ceiling grip, not by any kiwi state.
        if (enemy is CentipedeAI { clingingToCeiling: true })
            facts |= FactRiding;
        // A retirement changes WeaponsExcluded without moving the generation, so it has to
        // invalidate cached classes too.
        if (GaveUpOn(enemy))
            facts |= FactGaveUp;
        return facts;
    }

    // The floor under the body: one ray down through the room-collider layers
    // the spawn sampler already trusts. A contact that is mid-air between
    // walkable geometry (a kiwi half-way up a wall) rays into the void, falls
    // back to the body's own lowest corner, and reads as an aerial one.
    private static float GroundUnder(Bounds bounds, float observerFloorY)
    {
        int layer = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        // The ray starts just below the body's lowest point so it cannot hit the body's own
        // collider.
        var origin = new Vector3(bounds.center.x, bounds.min.y - 0.01f, bounds.center.z);
        // The ray reaches at least 4 and always 4 past the observer's floor. A body bottom at 10
        // over an observer floor at 0 casts 14.
        float distance = Mathf.Max(4f, bounds.min.y - observerFloorY + 4f);
        // A miss falls back to the body's own bottom, so the centre-height Flyer test then
        // measures only half the body height.
        return Physics.Raycast(origin, Vector3.down, out var hit, distance, layer, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : bounds.min.y;
    }

    private static void Reaction(
        EnemyAI enemy,
        out float range,
        out float cone,
        out bool watch)
    {
        var capability = BlacksiteMonsterCapabilities.For(enemy);
        range = capability.ReactionRange;
        cone = capability.ReactionConeDegrees;
        watch = capability.Gaze;
        // A kiwi the squad evaded sits inside its rearmed nest explosion.
        // The perceivable radius becomes the crossing it forces: the
        // rearmed nest box the field authors, plus the crossing reach over
        // it. Pre-avoidance the completed travel path is cleared instead —
        // across the bed its arc passes across the evading squad, and a
        // perceivable bound would keep those members running ahead no
        // matter how far the leader had moved (the 1.26.0 PC stream: two
        // perceptions inside thirty seconds at nest+1.9, at least two
        // inside 4.7, so the gap sits between).
        if (enemy is GiantKiwiAI kiwi && BlacksiteKiwiThreatState.IsAvoided(enemy))
            range = BlacksiteHazardPolicy.NestFootprintRadius(kiwi.protectNestRadius) + 4.45f;
    }

    private static BlacksiteThreatClass Describe(EnemyAI enemy)
    {
        var profile = BlacksiteMonsterCapabilities.ProfileOf(enemy);
        Reaction(enemy, out var range, out var cone, out var watch);
        return new BlacksiteThreatClass(
            profile,
            BlacksiteEngagementGeometry.RadiusOf(profile),
            DefaultHeight(profile),
            // The prefab's own position stands in for the floor until the
            // reaction path hands MeasureBody the settled body: every
            // cheap-descriptor caller is a floor any prefab has.
            enemy.transform.position.y,
            WeaponsExcludedFor(enemy),
            range,
            cone,
            watch,
            BlacksiteMonsterCapabilities.GetSupportLevel(enemy),
            EngagementRefusedFor(enemy),
            Stunnable(enemy));
    }

    /// <summary>
    /// Hazards get zero height; an undeclared profile assumes a humanoid 2.5.
    /// </summary>
    private static float DefaultHeight(BlacksiteBodyProfile profile)
        => profile switch
        {
            BlacksiteBodyProfile.GroundCrawler or BlacksiteBodyProfile.Ceiling => 0.7f,
            BlacksiteBodyProfile.Giant => GiantBodyHeight,
            BlacksiteBodyProfile.Hazard => 0f,
            _ => 2.5f,
        };
}

internal readonly struct BlacksiteThreatClass
{
    internal readonly BlacksiteBodyProfile Profile;
    internal readonly float Radius;
    internal readonly float Height;
    internal readonly float GroundedY;
    internal readonly bool WeaponsExcluded;
    internal readonly float ReactionRange;
    internal readonly float ReactionConeDegrees;
    internal readonly bool ReactionIsWatch;
    internal readonly BlacksiteMonsterSupportLevel Support;
    internal readonly bool EngagementRefused;
    // The engine's own stun gate, observed from the asset: a bound kiwi's
    // utterly-stunned PROPERTY is null and its HitEnemy never reaches the
    // apply write. The squad reads a failed apply as "repel it from here
    // this cycle" for unstunnable bodies, so the class carries the property.
    internal readonly bool Stunnable;

    internal BlacksiteThreatClass(
        BlacksiteBodyProfile profile,
        float radius,
        float height,
        float groundedY,
        bool weaponsExcluded,
        float reactionRange,
        float reactionConeDegrees,
        bool reactionIsWatch,
        BlacksiteMonsterSupportLevel support,
        bool engagementRefused = false,
        bool stunnable = true)
    {
        Profile = profile;
        Radius = radius;
        Height = height;
        GroundedY = groundedY;
        WeaponsExcluded = weaponsExcluded;
        ReactionRange = reactionRange;
        ReactionConeDegrees = reactionConeDegrees;
        ReactionIsWatch = reactionIsWatch;
        Support = support;
        EngagementRefused = engagementRefused;
        Stunnable = stunnable;
    }

    /// <summary>
    /// Stunnable is not part of Attackable; the baton's stun requirement is applied separately in
    /// WeaponStops.
    /// </summary>
    internal bool Attackable
        => !WeaponsExcluded && !EngagementRefused;

    /// <summary>
    /// Everything except Unsupported counts as known, including partial support levels.
    /// </summary>
    internal bool IsKnown
        => Support != BlacksiteMonsterSupportLevel.Unsupported;
}
