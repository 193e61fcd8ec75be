/*
 * Drives the game's own monsters against the squad's soldiers on the server and mirrors each
 * outcome on every peer. UpdateRuntime ticks live captures on every call. At most every 0.2 s it
 * also refreshes each pursuit lease, steers the leased monster, and leases idle monsters to the
 * nearest soldier they can see. Contact, WebContact and the slime entry points turn physical
 * touches into damage, native strike effects or captures through the per-type ContactRows table.
 * Lease and capture changes go through Publish, which applies the Event locally via ApplyEvent and
 * sends its byte to clients, so every peer builds the same Pursuits and Captures entries. Monster
 * internals are reached by field name through the cached reflection in Read and Write.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // Lets the game's own monsters hunt, strike and capture the squad's
    // soldiers; every client applies the same events.
    internal static class BlacksiteVanillaMonsters
    {
        /// <summary>
        /// GenericContact deals this damage when the monster has no positive int field under one of
        /// the NativeDamageFields names.
        /// </summary>
        internal const int DefaultContactDamage = 25;
        /// <summary>
        /// Rearm delay for rows that keep the default, and for every generic contact and every
        /// capture start.
        /// </summary>
        internal const float DefaultContactCooldown = 1f;
        /// <summary>
        /// Reach in metres for rows that set none and for monsters without a row. InReach compares
        /// it squared, so 3 m means a squared distance of at most 9.
        /// </summary>
        internal const float DefaultContactReach = 3f;
        /// <summary>
        /// Contact resolves a monster through ContactRowFor, so a subclass uses its nearest base
        /// type's row, and runs the row's Gate after the shared gates. When the resolved damage is
        /// above zero, Contact runs Clock, arms NextHit from Cooldown, publishes Hit and applies
        /// the damage. When it is zero, Contact runs Act instead, which begins a capture or prods
        /// the monster's own behaviour. Gates read the monsters' private timers by name through
        /// Read, so a field missing from a monster type throws MissingFieldException the first time
        /// that monster touches a soldier.
        /// </summary>
        private static readonly Dictionary<Type, ContactRow> ContactRows = new()
        {
            [typeof(SandSpiderAI)] = new()
            {
                Gate = (e, _) => !((SandSpiderAI)e).onWall && !Read<bool>(e, "spoolingPlayerBody")
                                                          && Read<float>(e, "timeSinceHittingPlayer") > 1f,
                Damage = 90,
                Cooldown = DefaultContactCooldown,
                Hit = Event.SpiderHit,
                Origin = e => ((SandSpiderAI)e).meshContainer != null
                    ? ((SandSpiderAI)e).meshContainer.position
                    : e.transform.position,
            },
            [typeof(ButlerEnemyAI)] = new()
            {
                Gate = (e, _) => e.currentBehaviourStateIndex == 2
                                 && Read<float>(e, "timeSinceChangingItem") >= 1.7f
                                 && Read<float>(e, "timeSinceHittingPlayer") >= 0.25f,
                Damage = 10,
                Cooldown = 0.25f,
                Hit = Event.ButlerHit,
            },
            [typeof(ClaySurgeonAI)] = new()
            {
                Gate = (e, _) => Read<float>(e, "timeSinceSnip") >= 1f,
                Damage = 1000,
                Cooldown = DefaultContactCooldown,
                Hit = Event.BarberHit,
            },
            [typeof(JesterAI)] = new()
            {
                // Native CheckCollision demands the jack-in-the-box state.
                Gate = (e, _) => e.currentBehaviourStateIndex == 2 && !Read<bool>(e, "inKillAnimation"),
                Damage = 1000,
                Cooldown = DefaultContactCooldown,
                Hit = JesterHitEvent,
            },
            [typeof(SpringManAI)] = new()
            {
                // Coil's own bumper cycle decides.
                Gate = (e, s) => CoilMayStrike((SpringManAI)e, s),
                Clock = e =>
                {
                    // The shortened hit timer keeps the coil's own arithmetic.
                    Write(e, "hitPlayerTimer", 0.20f);
                    // The field holds a realtimeSinceStartup timestamp here, not an elapsed time.
                    // While hitPlayerTimer stays at 0 or above, CoilMayStrike refuses the next
                    // touch with cause hit-timer.
                    Write(e, "timeSinceHittingPlayer", Time.realtimeSinceStartup);
                },
            },
            [typeof(CrawlerAI)] = new()
            {
                // Native HitPlayer accepts only the hunting state.
                Gate = (e, _) => e.currentBehaviourStateIndex == 1 && !e.inSpecialAnimation
                                 && Read<float>(e, "timeSinceHittingPlayer") >= 0.65f,
                Damage = 50,
                Cooldown = 0.77f,
                Reach = 2.4f,
                Hit = Event.CrawlerHit,
            },
            [typeof(CadaverBloomAI)] = new()
            {
                Gate = (e, _) => Time.realtimeSinceStartup -
                                 Read<float>(e, "timeSinceHittingPlayer") >= 0.65f,
                Damage = 30,
                Cooldown = 0.65f,
                Clock = e =>
                {
                    // The bloom's gate subtracts this stamp from realtimeSinceStartup. A bite
                    // stamped at 100.0 s therefore reopens the gate at 100.65 s, in step with the
                    // row's 0.65 s Cooldown.
                    var bloom = (CadaverBloomAI)e;
                    Write(bloom, "timeSinceHittingPlayer", Time.realtimeSinceStartup);
                    // Plays the bite locally and over walkie-talkies; Play skips it if the source
                    // or the clip is missing.
                    Play(bloom.burstSource, bloom.bitePlayer);
                    // The RPC goes out only for a spawned network object; an unspawned bloom still
                    // gets its stamp and its sound.
                    if (bloom.NetworkObject != null && bloom.NetworkObject.IsSpawned)
                        bloom.SyncBitePlayerRpc();
                },
            },
            [typeof(ButlerBeesEnemyAI)] = new()
            {
                // Fresh bees idle for 1.7 s before they sting.
                Gate = (e, _) => Time.realtimeSinceStartup - Read<float>(e, "timeAtSpawning") >= 1.7f
                                 && Time.realtimeSinceStartup -
                                    Read<float>(e, "timeAtLastHurtingPlayer") >= 0.5f,
                Damage = 10,
                Cooldown = 0.5f,
                Clock = e => Write(e, "timeAtLastHurtingPlayer", Time.realtimeSinceStartup),
            },
            [typeof(FlowermanAI)] = new()
            {
                // Bracken has no contact strike: he snaps the neck and carries.
                Gate = (e, _) => !((FlowermanAI)e).inKillAnimation
                                 && !((FlowermanAI)e).carryingPlayerBody,
                Act = (e, s) => BeginCapture(e, s, Event.BrackenGrab),
            },
            [typeof(MaskedPlayerEnemy)] = new()
            {
                Gate = (e, s) => MaskedVsSoldiers.MayGrab((MaskedPlayerEnemy)e),
                Act = (e, s) => MaskedVsSoldiers.Grab((MaskedPlayerEnemy)e, s),
            },
            [typeof(ForestGiantAI)] = new()
            {
                Reach = 5f,
                Gate = (e, _) => e.currentBehaviourStateIndex != 2
                                 && !Read<bool>(e, "inEatingPlayerAnimation"),
                Act = (e, s) =>
                {
                    // A roaming giant only notices; a chasing one grabs.
                    if (e.currentBehaviourStateIndex == 0) Acquire(e, s);
                    else BeginCapture(e, s, Event.GiantGrab);
                },
            },
            [typeof(MouthDogAI)] = new()
            {
                Gate = (e, _) => !Read<bool>(e, "inKillAnimation"),
                Act = (e, s) =>
                {
                    // The dog reacts by its native state. State 3 captures, state 2 lunges unless
                    // a lunge is already under way, and states 0 and 1 only hear a noise at the
                    // soldier's feet with loudness 1.
                    var m = (MouthDogAI)e;
                    if (m.currentBehaviourStateIndex == 3)
                        BeginCapture(e, s, Event.DogGrab);
                    else if (m.currentBehaviourStateIndex == 2 && !m.inLunge)
                    {
                        // An aggressive dog turns to the soldier and enters
                        // its own native lunge.
                        var toward = Vector3.ProjectOnPlane(s.transform.position -
                                                            m.transform.position, Vector3.up);
                        // 0.01 is 0.1 m squared. A shorter flattened direction would be near zero
                        // for LookRotation, so in that case the dog keeps its heading.
                        if (toward.sqrMagnitude > 0.01f)
                            m.transform.rotation = Quaternion.LookRotation(toward);
                        // The flag is set before EnterLunge runs, so the next touch in state 2
                        // takes the `!m.inLunge` test as false and starts no second lunge.
                        m.inLunge = true;
                        // EnterLunge is a private method. It is looked up by name on every call
                        // and invoked with no arguments.
                        AccessTools.Method(typeof(MouthDogAI), "EnterLunge").Invoke(m, null);
                    }
                    else if (m.currentBehaviourStateIndex < 2)
                        m.DetectNoise(s.transform.position, 1f);
                },
            },
            [typeof(CentipedeAI)] = new()
            {
                Gate = (e, _) => e.currentBehaviourStateIndex == 2
                                 && !((CentipedeAI)e).clingingToCeiling
                                 && !((CentipedeAI)e).inSpecialAnimation
                                 && ((CentipedeAI)e).clingingToPlayer == null,
                Act = (e, s) => BeginCapture(e, s, Event.FleaCling),
            },
        };
        /// <summary>
        /// Named alias that the jester row uses for its Hit event.
        /// </summary>
        private const Event JesterHitEvent = Event.JesterHit;
        /// <summary>
        /// Holds the resolved row for each concrete type, including null for types that have no
        /// row. After the first lookup, misses also skip the base-class walk.
        /// </summary>
        private static readonly Dictionary<Type, ContactRow> ContactRowCache = new();
        /// <summary>
        /// Types GenericContact has already logged. Each type writes one diagnostics line until
        /// Reset clears this set.
        /// </summary>
        private static readonly HashSet<Type> GenericContactLogged = new();
        /// <summary>
        /// Records per type whether the monster overrides OnCollideWithEnemy. Types that do are
        /// kept out of generic contact.
        /// </summary>
        private static readonly Dictionary<Type, bool> NativeEnemyCollision = new();
        /// <summary>
        /// Candidate field names, tried in this order. The first one that is a non-static int field
        /// supplies the damage reader.
        /// </summary>
        private static readonly string[] NativeDamageFields =
            { "playerDamage", "damageToPlayer", "attackDamage", "hitDamage", "damage" };
        /// <summary>
        /// Cached reader per type. A null entry records that no name matched, so the field search
        /// is not repeated.
        /// </summary>
        private static readonly Dictionary<Type, AccessTools.FieldRef<object, int>>
            NativeDamageReader = new();
        /// <summary>
        /// Crossfade length in seconds when an embrace that did not kill returns the animator to
        /// its sampled state.
        /// </summary>
        private const float CapturePoseBlendSeconds = 0.15f;
        /// <summary>
        /// Rate limit per blob and soldier pair for slime contact, keyed by their instance IDs.
        /// </summary>
        private static readonly BlacksiteEventCooldown SlimeHits = new();
        /// <summary>
        /// Reused result buffer for OverlapCapsuleNonAlloc. Colliders beyond its 128 slots are not
        /// returned for that ray.
        /// </summary>
        private static readonly Collider[] SlimeTouches = new Collider[128];
        /// <summary>
        /// ApplyEvent handles Acquire, Release, EndCapture and Consumed in their own branches, and
        /// each Hit kind in its own branch when the enemy has the matching type. BrackenGrab,
        /// GiantGrab, DogGrab and FleaCling go on to the code that creates a Capture of that kind.
        /// </summary>
        internal enum Event : byte
        {
            // Sent to clients as a byte; the order is the wire format.
            Acquire, Release, SpiderHit, ButlerHit, BarberHit, BrackenGrab, GiantGrab, DogGrab,
            FleaCling, EndCapture, Consumed, JesterHit, CrawlerHit
        }
        /// <summary>
        /// Run by Contact instead of damage once every gate is open.
        /// </summary>
        private delegate void ContactAct(EnemyAI enemy, BlacksiteSoldierAI soldier);
        /// <summary>
        /// Row-specific test run after ContactGatesOpen. Returning false skips the touch and leaves
        /// NextHit unarmed.
        /// </summary>
        private delegate bool ContactGate(EnemyAI enemy, BlacksiteSoldierAI soldier);
        /// <summary>
        /// One entry of ContactRows. Unset fields keep their defaults: Damage 0 sends the touch to
        /// Act, and Reach starts at DefaultContactReach.
        /// </summary>
        private sealed class ContactRow
        {
            /// <summary>
            /// Called only after ContactGatesOpen passes, so it sees an active, unstunned monster
            /// already in reach and off cooldown.
            /// </summary>
            public ContactGate Gate;
            /// <summary>
            /// Zero sends the touch to Act. A monster lethal on moving contact gets 1000 instead of
            /// this value.
            /// </summary>
            public int Damage;
            /// <summary>
            /// Seconds added to Time.time for NextHit after a damaging strike.
            /// </summary>
            public float Cooldown;
            /// <summary>
            /// Optional event, published before the damage so every peer plays the native strike
            /// effect.
            /// </summary>
            public Event? Hit;
            /// <summary>
            /// Runs on the authority before NextHit is armed and before the damage. It stamps the
            /// monster's own timers so they reflect the strike.
            /// </summary>
            public Action<EnemyAI> Clock;
            /// <summary>
            /// Runs instead of damage when the resolved damage is not above zero.
            /// </summary>
            public ContactAct Act;
            /// <summary>
            /// Point from which reach and the line-of-sight test start. When unset, the monster's
            /// transform position is used.
            /// </summary>
            public Func<EnemyAI, Vector3> Origin;
            /// <summary>
            /// Contact radius in metres, measured from Origin.
            /// </summary>
            public float Reach = DefaultContactReach;
        }
        // One pursuit per EnemyAI.
        private sealed class Pursuit
        {
            /// <summary>
            /// Soldier the monster is leased to. NotifySoldierUnavailable can hand the lease to
            /// another soldier.
            /// </summary>
            public BlacksiteSoldierAI Soldier;
            /// <summary>
            /// Position the monster paths toward. It is updated only on scans where Sees reports
            /// the soldier.
            /// </summary>
            public Vector3 LastSeen;
            /// <summary>
            /// Expires: each scan and each Acquire event set it 3 s ahead, and OwnsStrategy
            /// releases the lease once it passes. NextSync paces the 1 s Acquire rebroadcast.
            /// SeenAt drives the 8 s lost-sight release. Interest is the bracken's and butler's
            /// escalation accumulator.
            /// </summary>
            public float Expires, NextSync, SeenAt, Interest;
            /// <summary>
            /// Owner before the server claimed the monster. Release returns ownership to it when no
            /// real player is preferred.
            /// </summary>
            public ulong PreviousOwner;
            /// <summary>
            /// True when Acquire found a spawned network object and recorded PreviousOwner. It
            /// enables both the per-scan reclaim of ownership and its return on Release.
            /// </summary>
            public bool ClaimedOwner;
        }
        private sealed class Capture
        {
            /// <summary>
            /// Victim held by this captor. Captures is keyed by the captor, so finding a victim's
            /// capture means scanning the values.
            /// </summary>
            public BlacksiteSoldierAI Soldier;
            /// <summary>
            /// Grab kind that began the capture. It selects the kill grace, the timeout, the
            /// per-frame pose and the cleanup in ClearCapture.
            /// </summary>
            public Event Kind;
            /// <summary>
            /// Started is the Time.time at which ApplyEvent created the record. NextDamage is the
            /// flea's next bite, first due 2 s after the cling begins.
            /// </summary>
            public float Started, NextDamage;
            /// <summary>
            /// Set when the lethal 1000 damage is applied. After that, CaptureVictim reports no
            /// victim, rescuers stop treating the capture as live, and the pose is not restored.
            /// </summary>
            public bool Killed;
            /// <summary>
            /// Full-path hash of the captor's layer-0 animator state when the capture began. 0
            /// disables RestoreCapturePose.
            /// </summary>
            public int PoseRestoreState;
            /// <summary>
            /// Soldier that ElectRescuer chose to free the victim, or null.
            /// </summary>
            public BlacksiteSoldierAI Rescuer;
            /// <summary>
            /// Time.time at which the current rescuer was elected. It is used for the held time in
            /// release diagnostics.
            /// </summary>
            public float RescuerSince;
        }
        private sealed class GunClock
        {
            /// <summary>
            /// Earliest Time.time at which the next aim may start.
            /// </summary>
            public float NextAim;
            /// <summary>
            /// Time the pending shot fires; float.MaxValue means no shot is pending.
            /// </summary>
            public float FireAt = float.MaxValue;
            /// <summary>
            /// Time the pending reload completes; float.MaxValue means none is pending.
            /// </summary>
            public float ReloadAt = float.MaxValue;
        }
        /// <summary>
        /// Current lease per monster. It exists on every peer because Acquire events create it in
        /// ApplyEvent.
        /// </summary>
        private static readonly Dictionary<EnemyAI, Pursuit> Pursuits = new();
        /// <summary>
        /// Live capture per captor, created by ApplyEvent on every peer and removed only by
        /// ClearCapture, which Reset's EndCapture calls go through.
        /// </summary>
        private static readonly Dictionary<EnemyAI, Capture> Captures = new();
        /// <summary>
        /// Soldier elected by ElectWatchers to watch each gaze monster. A soldier watches at most
        /// one monster, because election skips soldiers already in this table.
        /// </summary>
        private static readonly Dictionary<EnemyAI, BlacksiteSoldierAI> Watchers = new();
        /// <summary>
        /// Time.time before which a monster may not strike again. Strikes, captures, ClearCapture
        /// and RearmContact set it, and UpdateRuntime prunes entries for dead or disabled monsters.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> NextHit = new();
        // A web rearms its spider's acquisition after half a second.
        private const float WebReacquireSeconds = 0.5f;
        /// <summary>
        /// Time.time before which a web touch may not try to acquire a target for that web's spider
        /// again.
        /// </summary>
        private static readonly Dictionary<EnemyAI, float> WebAcquire = new();
        /// <summary>
        /// FieldInfo per runtime type and field name, filled by Read on first use.
        /// </summary>
        private static readonly Dictionary<ValueTuple<Type, string>, FieldInfo> Fields = new();
        /// <summary>
        /// AISearchRoutine fields declared on each monster type, collected once by StopSearches.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> SearchFields = new();
        /// <summary>
        /// Snapshot of living participants. Only CollectSoldiers refills it, so callers see the
        /// state as of their last collect.
        /// </summary>
        private static readonly List<BlacksiteSoldierAI> Soldiers = new();
        /// <summary>
        /// Shared key list, so a table can be changed while its keys are walked. It is cleared and
        /// reused by several methods in turn.
        /// </summary>
        private static readonly List<EnemyAI> Scratch = new();
        /// <summary>
        /// Monsters whose lease pointed at the fallen soldier, gathered before any lease changes.
        /// </summary>
        private static readonly List<EnemyAI> HandoffLeases = new();
        /// <summary>
        /// Living participants that may take over a fallen soldier's leases.
        /// </summary>
        private static readonly List<BlacksiteSoldierAI> HandoffCandidates = new();
        /// <summary>
        /// Monsters leased to a held soldier, gathered first because Release removes their Pursuits
        /// entries.
        /// </summary>
        private static readonly List<EnemyAI> HeldLeases = new();
        /// <summary>
        /// Every registered soldier, alive or not. CollectSoldiers prunes destroyed ones.
        /// </summary>
        private static readonly HashSet<BlacksiteSoldierAI> Participants = new();
        /// <summary>
        /// Time.time of the next pursuit and acquisition scan. Reset sets it to 0 so the next
        /// update scans at once.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Cleared at the start of each acquisition pass and set when a cranking jester is within
        /// 30 m of a soldier in its world.
        /// </summary>
        private static bool _crankingJesterKnown;
        // Set during each scan when a cranking jester is near a soldier.
        internal static bool CrankingJesterKnown => _crankingJesterKnown;
        /// <summary>
        /// Private bracken method invoked in AfterUpdate with argument 3 when enraged and 1
        /// otherwise.
        /// </summary>
        private static readonly MethodInfo BrackenAnimation = AccessTools.Method(
            typeof(FlowermanAI), "CalculateAnimationDirection");
        private static readonly Dictionary<NutcrackerEnemyAI, GunClock> Guns = new();
        /// <summary>
        /// Direct accessors to the nutcracker's private aim and reload flags. TickGun, GunBusy and
        /// AfterUpdate read and write them without going through Read's dictionary.
        /// </summary>
        private static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> Aiming =
            AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("aimingGun");
        private static readonly AccessTools.FieldRef<NutcrackerEnemyAI, bool> Reloading =
            AccessTools.FieldRefAccess<NutcrackerEnemyAI, bool>("reloadingGun");
        /// <summary>
        /// Spring Man's stopping flag. CoilMayStrike treats it as the "frozen" refusal, and
        /// TickPursuit and AfterUpdate stop steering the coil while it is set.
        /// </summary>
        internal static readonly AccessTools.FieldRef<SpringManAI, bool> CoilStopping =
            AccessTools.FieldRefAccess<SpringManAI, bool>("stoppingMovement");
        /// <summary>
        /// AfterUpdate writes the pursued soldier's look point here whenever a leased nutcracker is
        /// updated.
        /// </summary>
        private static readonly AccessTools.FieldRef<NutcrackerEnemyAI, Vector3> SeenPosition =
            AccessTools.FieldRefAccess<NutcrackerEnemyAI, Vector3>("lastSeenPlayerPos");
        /// <summary>
        /// Private turning method bound once as a delegate. AfterUpdate faces the nutcracker toward
        /// the soldier through it.
        /// </summary>
        private static readonly Action<NutcrackerEnemyAI, Vector3> FaceNutcracker =
            AccessTools.MethodDelegate<Action<NutcrackerEnemyAI, Vector3>>(
                AccessTools.Method(typeof(NutcrackerEnemyAI), "SetTargetDegreesToPosition"));
        /// <summary>
        /// Private gun-lowering method. It is called when a nutcracker is left without a lease.
        /// </summary>
        private static readonly Action<NutcrackerEnemyAI> LowerGun =
            AccessTools.MethodDelegate<Action<NutcrackerEnemyAI>>(
                AccessTools.Method(typeof(NutcrackerEnemyAI), "StopAimingGun"));
        /// <summary>
        /// Entry point for a monster touching a soldier. With a row, it returns true whether or not
        /// the strike lands, so the touch counts as handled. Without a row, it defers to
        /// GenericContact, which returns false even after dealing damage.
        /// </summary>
        internal static bool Contact(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // Monsters with no row anywhere in their base-class chain take the generic path.
            if (ContactRowFor(enemy) is not ContactRow row)
                return GenericContact(enemy, soldier);
            // The shared gates run first and the row gate second. The row's private-field reads
            // therefore happen only for monsters already in reach, unstunned and off cooldown.
            if (!ContactGatesOpen(enemy, soldier, row.Reach, RowOrigin(row, enemy))
                || !row.Gate(enemy, soldier))
                return true;
            // A monster lethal on moving contact kills outright.
            int damage = BlacksiteMonsterCapabilities.For(enemy).LethalOnContactWhenMoving
                ? 1000
                : row.Damage;
            // The resolved damage is 1000 for monsters lethal on moving contact and the row's
            // Damage otherwise. A row without Damage lands here and runs Act, which arms no
            // NextHit itself; BeginCapture arms its own.
            if (damage <= 0)
            {
                row.Act(enemy, soldier);
                return true;
            }
            // Clock stamps the monster's own timers before the event and the damage go out.
            row.Clock?.Invoke(enemy);
            // Example: a crawler strikes at Time.time 40.0, so NextHit becomes 40.77 and
            // ContactGatesOpen refuses it until then.
            NextHit[enemy] = Time.time + row.Cooldown;
            // Publish applies the strike effect here and on every client before the damage, so the
            // effect accompanies even a killing blow.
            if (row.Hit != null) Publish(enemy, soldier, row.Hit.Value);
            soldier.ApplyVanillaMonsterDamage(enemy, damage);
            return true;
        }
        /// <summary>
        /// Every test must pass. The peer must be the server, the monster active and unstunned (a
        /// negative stun timer), the soldier living and in the same world. The monster must not be
        /// animating with a player or holding a capture, and the victim must not already be
        /// captured. The soldier must be in reach with a clear line, no real player may be at least
        /// as close, and NextHit must have passed.
        /// </summary>
        private static bool ContactGatesOpen(EnemyAI enemy, BlacksiteSoldierAI soldier,
            float reach, Vector3 origin)
        {
            return Authority() && Active(enemy) && Living(soldier)
                && SameWorld(enemy, soldier)
                && enemy.stunNormalizedTimer < 0f
                && enemy.inSpecialAnimationWithPlayer == null
                && !Captures.ContainsKey(enemy)
                && !VictimCaptured(soldier)
                && InReach(enemy, soldier, reach, origin)
                && BetterPlayer(enemy, soldier) == null
                && !(NextHit.TryGetValue(enemy, out float hitAt) && Time.time < hitAt);
        }
        /// <summary>
        /// Squared distance test first, then a line from 0.5 m above the origin to 0.7 m above the
        /// soldier's feet must miss WorldMask colliders. For the crawler's 2.4 m reach the squared
        /// limit is 5.76.
        /// </summary>
        private static bool InReach(EnemyAI enemy, BlacksiteSoldierAI soldier, float reach, Vector3 origin)
        {
            return (origin - soldier.transform.position).sqrMagnitude <= reach * reach
                && Clear(origin + Vector3.up * 0.5f, soldier.transform.position + Vector3.up * 0.7f);
        }
        // The same reach the monster's own contact uses, without its
        // rearming timer.
        internal static bool NativeAttackReaches(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            if (enemy == null || soldier == null) return false;
            // Types without a row use the default 3 m reach measured from the transform.
            var row = ContactRowFor(enemy);
            return InReach(enemy, soldier, row != null ? row.Reach : DefaultContactReach,
                RowOrigin(row, enemy));
        }
        /// <summary>
        /// The row's Origin delegate is used only when the row exists and sets one.
        /// </summary>
        private static Vector3 RowOrigin(ContactRow row, EnemyAI enemy) =>
            row != null && row.Origin != null ? row.Origin(enemy) : enemy.transform.position;

        // Derived types resolve to the nearest base type's row; each type
        // pays the base-class walk once.
        private static ContactRow ContactRowFor(EnemyAI enemy)
        {
            // A null enemy has no row, and nothing is cached for it.
            if (enemy == null) return null;
            var type = enemy.GetType();
            if (ContactRowCache.TryGetValue(type, out var row)) return row;
            // Walks from the runtime type up to, but not including, EnemyAI. When the loop ends,
            // row holds the first match or null. Example: a subclass of CrawlerAI resolves to the
            // crawler row and its 2.4 m reach.
            for (var current = type; current != null && current != typeof(EnemyAI);
                 current = current.BaseType)
                if (ContactRows.TryGetValue(current, out row)) break;
            // Misses are stored too, so types without a row walk the chain only once.
            ContactRowCache[type] = row;
            return row;
        }
        internal static bool UsesGenericContact(EnemyAI enemy)
        {
            // Generic contact applies only when there is no row, the monster's motor attacks on
            // contact, and its type has no OnCollideWithEnemy override.
            return enemy != null && ContactRowFor(enemy) == null &&
                   BlacksiteMonsterCapabilities.MotorFor(enemy).AttackWindow ==
                       BlacksiteAttackWindow.Contact &&
                   !OwnsEnemyCollision(enemy.GetType());
        }

        private static bool OwnsEnemyCollision(Type type)
        {
            if (!NativeEnemyCollision.TryGetValue(type, out var owns))
            {
                // AccessTools.Method also searches base types, so an inherited override counts.
                // Only a method declared by EnemyAI itself means the type does not own its enemy
                // collision.
                var method = AccessTools.Method(type, "OnCollideWithEnemy",
                    new[] { typeof(Collider), typeof(EnemyAI) });
                NativeEnemyCollision[type] = owns
                    = method != null && method.DeclaringType != typeof(EnemyAI);
            }
            return owns;
        }

        private static bool GenericContact(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // Uses the default reach from the transform and the default cooldown. The method
            // returns false on every path, including after damage.
            if (!UsesGenericContact(enemy)
                || !ContactGatesOpen(enemy, soldier, DefaultContactReach, enemy.transform.position))
            {
                return false;
            }
            // Computed before logging so the log line can report whether the value came from a
            // native field.
            int damage = NativeContactDamage(enemy, out bool native);
            // The cooldown is armed before the damage is applied.
            NextHit[enemy] = Time.time + DefaultContactCooldown;
            // HashSet.Add returns true only the first time, so each type logs once until Reset
            // clears the set.
            if (GenericContactLogged.Add(enemy.GetType()))
                BlacksiteDiagnostics.Log("Monster", $"contact enemy={enemy.GetType().Name}, " +
                                                    $"member={soldier.MemberIndex}, damage={damage}, " +
                                                    $"cooldown={DefaultContactCooldown:0.00}, " +
                                                    $"source={(native ? "native-field" : "default")}, " +
                                                    "fallback=default");
            soldier.ApplyVanillaMonsterDamage(enemy, damage);
            return false;
        }

        /// <summary>
        /// Returns the first matching int field's value when it is above zero. Example:
        /// playerDamage 40 gives 40 with native true; no field, or a value of 0 or less, gives 25
        /// with native false.
        /// </summary>
        private static int NativeContactDamage(EnemyAI enemy, out bool native)
        {
            var type = enemy.GetType();
            if (!NativeDamageReader.TryGetValue(type, out var reader))
            {
                foreach (var name in NativeDamageFields)
                {
                    var field = AccessTools.Field(type, name);
                    if (field != null && !field.IsStatic && field.FieldType == typeof(int))
                    {
                        // The field may be inherited, so the reader is built on the type that
                        // declares it.
                        reader = AccessTools.FieldRefAccess<int>(field.DeclaringType, field.Name);
                        break;
                    }
                }
                // Stores null when no name matched, so later calls read 0 and fall back to the
                // default.
                NativeDamageReader[type] = reader;
            }
            int value = reader != null ? reader(enemy) : 0;
            native = value > 0;
            return native ? value : DefaultContactDamage;
        }

        // Server-only: the capture rides one authoritative event to every client.
        private static void BeginCapture(EnemyAI enemy, BlacksiteSoldierAI soldier, Event kind)
        {
            // One capture per captor and one per victim. A second grab on either is ignored
            // without arming a cooldown.
            if (Captures.ContainsKey(enemy) || VictimCaptured(soldier)) return;
            // Rearmed before publishing, so the captor cannot strike again while the grab is still
            // being set up.
            NextHit[enemy] = Time.time + DefaultContactCooldown;
            // A captor needs a lease for OwnsStrategy and AfterUpdate. A monster that grabs
            // without one is acquired first, which also claims its network ownership.
            if (!Pursuits.ContainsKey(enemy)) Acquire(enemy, soldier);
            // Publish's local ApplyEvent creates the Capture record, and the same event goes to
            // clients.
            Publish(enemy, soldier, kind);
            BlacksiteDiagnostics.Log("Monster", $"capture={kind}, member={soldier.MemberIndex}, " +
                                                $"enemy={enemy.GetType().Name}, grace={BlacksiteCombatPolicy.CaptureKillGraceSecondsFor(kind == Event.GiantGrab)}.");
        }

        // The embrace has a short grace before the lethal grip so a soldier
        // is not dead the frame the jaw closes.
        private static void TickCaptures()
        {
            // Keys are copied first because EndCapture removes entries during the loop.
            Scratch.Clear();
            Scratch.AddRange(Captures.Keys);
            foreach (var enemy in Scratch)
            {
                // An earlier EndCapture in this pass may already have removed this entry.
                if (!Captures.TryGetValue(enemy, out var capture)) continue;
                var soldier = capture.Soldier;
                // Out of the world, stunned or a lost victim: the embrace ends now.
                if (!Active(enemy) || soldier == null || !soldier.isActiveAndEnabled
                    || !SameWorld(enemy, soldier) || enemy.stunNormalizedTimer > 0f
                    || (!capture.Killed && !Living(soldier)))
                {
                    // A dead victim ends the capture here only while Killed is false. After the
                    // captor's own kill, the capture runs on to its timeout.
                    EndCapture(enemy, true);
                    continue;
                }
                // Age drives both the kill grace and the timeout below.
                float age = Time.time - capture.Started;
                if (capture.Kind == Event.FleaCling)
                {
                    // The flea bites every two seconds while it clings and
                    // dies once its victim is outside.
                    if (soldier.isOutside)
                    {
                        // The capture is ended and broadcast first; then the flea is killed on its
                        // owner client.
                        EndCapture(enemy, true);
                        enemy.KillEnemyOnOwnerClient(false);
                    }
                    else if (Time.time >= capture.NextDamage)
                    {
                        // Example: a cling that starts at 10 s bites for 10 damage at 12, 14 and
                        // 16 s, until the soldier dies or goes outside.
                        capture.NextDamage = Time.time + 2f;
                        soldier.ApplyVanillaMonsterDamage(enemy, 10);
                        if (!Living(soldier)) EndCapture(enemy, true);
                    }
                }
                else
                {
                    // The grace comes from the combat policy, with a separate value for the
                    // giant's grab.
                    float grace = BlacksiteCombatPolicy.CaptureKillGraceSecondsFor(
                        capture.Kind == Event.GiantGrab);
                    if (!capture.Killed && age >= grace)
                    {
                        // Set before the damage, so later ticks skip this branch.
                        capture.Killed = true;
                        soldier.ApplyVanillaMonsterDamage(enemy, 1000);
                        // Only the giant publishes Consumed, which hides the soldier and shows
                        // blood on the giant's face on every peer.
                        if (capture.Kind == Event.GiantGrab) Publish(enemy, soldier, Event.Consumed);
                    }
                    // Timeouts are 7.7 s for the giant, 5.01 s for the dog and 1 s for any other
                    // non-flea kind. Example: a dog capture started at 20 s kills once its grace
                    // passes and ends at 25.01 s.
                    float limit = capture.Kind == Event.GiantGrab ? 7.7f
                        : capture.Kind == Event.DogGrab ? 5.01f : 1f;
                    if (age >= limit) EndCapture(enemy, true);
                }
            }
        }

        // Victim lost or captor gone: notify every client before forgetting,
        // then let the brain walk again.
        internal static void EndCapture(EnemyAI enemy, bool broadcast)
        {
            // "is null" catches only a true null reference. The later "!= null" uses the engine's
            // destroyed-object test, so a destroyed captor has its entry cleared without a
            // broadcast.
            if (enemy is null || !Captures.TryGetValue(enemy, out var capture)) return;
            // When broadcasting, Publish's local ApplyEvent calls ClearCapture and clients receive
            // the EndCapture event; otherwise only this peer clears.
            if (broadcast && enemy != null && capture.Soldier != null)
                Publish(enemy, capture.Soldier, Event.EndCapture);
            else ClearCapture(enemy, capture);
            // The authority also drops the lease so the native brain resumes. Release does nothing
            // when the monster has no pursuit.
            if (Authority()) Release(enemy);
        }

        private static void ClearCapture(EnemyAI enemy, Capture capture)
        {
            // Removed first, so RestoreCapturePose's Captures check passes and the refreshed
            // victim finds no record.
            Captures.Remove(enemy);
            // Five-second rearm, so the freed soldier is not struck or grabbed again straight
            // away.
            if (enemy != null) NextHit[enemy] = Time.time + 5f;
            BlacksiteDiagnostics.Log("Monster", $"release capture={capture.Kind}, killed={capture.Killed}, " +
                                                $"member={capture.Soldier?.MemberIndex}, rearm={5f}.");
            if (capture.Rescuer is not null && BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Rescue", $"release victim={capture.Soldier?.MemberIndex}, " +
                                                   $"rescuer={capture.Rescuer.MemberIndex}, " +
                                                   $"cause={RescueReleaseCause(enemy, capture)}, " +
                                                   $"capture={capture.Kind}, " +
                                                   $"held={Time.time - capture.RescuerSince:0.00}s.");
            // The victim refreshes after the record is gone, so its presentation no longer shows
            // the capture.
            capture.Soldier?.RefreshMonsterCapturePresentation();
            // While the monster holds a real player natively, its animation belongs to that
            // capture and is left alone.
            if (enemy == null || HasNativePlayerCapture(enemy)) return;
            // The animations outlive the capture otherwise (kill loops,
            // carried idles, the neck-snap sound, the cling loop).
            enemy.inSpecialAnimation = false;
            // Bracken: clears the kill flag and both animator bools, and stops the neck-snap
            // audio.
            if (enemy is FlowermanAI bracken)
            {
                bracken.inKillAnimation = false;
                bracken.creatureAnimator?.SetBool("killing", false);
                bracken.creatureAnimator?.SetBool("carryingBody", false);
                bracken.crackNeckAudio?.Stop();
            }
            else if (enemy is ForestGiantAI giant)
            {
                // Giant: leaves the eating animation, stops its voice and drops a pending
                // EatPlayer trigger.
                Write(giant, "inEatingPlayerAnimation", false);
                giant.creatureVoice?.Stop();
                giant.creatureAnimator?.ResetTrigger("EatPlayer");
            }
            else if (enemy is MouthDogAI dog)
            {
                // Back to the suspicious state with a short lunge cooldown.
                Write(dog, "inKillAnimation", false);
                // The written fields mirror those set during the grab, so the dog can lunge again
                // after 0.25 s.
                Write(dog, "inLunge", false);
                Write(dog, "lungeCooldown", 0.25f);
                dog.creatureVoice?.Stop();
                dog.endingLunge = true;
                dog.suspicionLevel = 2;
                // State 2 is applied on this peer only; each peer runs this cleanup itself.
                if (!dog.isEnemyDead) dog.SwitchToBehaviourStateOnLocalClient(2);
                dog.creatureAnimator?.ResetTrigger("EndLungeKill");
            }
            else if (enemy is CentipedeAI centipede)
            {
                // Flea: drops the cling bool and sound and recentres the model before
                // repositioning the body.
                centipede.creatureAnimator?.SetBool("clingingToPlayer", false);
                centipede.creatureSFX?.Stop();
                if (centipede.modelContainer != null)
                    centipede.modelContainer.localPosition = Vector3.zero;
                // Drop to the ground and back onto the navigation mesh.
                if (Physics.Raycast(centipede.transform.position, Vector3.down,
                        out var floor, 5f, WorldMask, QueryTriggerInteraction.Ignore))
                    centipede.transform.position = floor.point;
                // The agent, switched off for the cling, is re-enabled only when a mesh point lies
                // within 1.5 m and differs in height by less than 1.5 m. Otherwise it stays off.
                if (!centipede.isEnemyDead && NavMesh.SamplePosition(
                        centipede.transform.position, out var navigable, 1.5f, NavMesh.AllAreas)
                    && Mathf.Abs(navigable.position.y - centipede.transform.position.y) < 1.5f)
                {
                    centipede.agent.enabled = true;
                    centipede.agent.Warp(navigable.position);
                }
                // A living flea returns to state 0 on this peer.
                if (!centipede.isEnemyDead)
                    centipede.SwitchToBehaviourStateOnLocalClient(0);
            }
            // Runs last, after the per-monster flags are reset.
            RestoreCapturePose(enemy, capture);
        }

        private static int CapturePoseState(EnemyAI enemy)
        {
            // Returns the layer-0 full-path hash, or 0 when the animator is missing, disabled,
            // uninitialised, without a controller or without layers.
            var poseAnimator = enemy.creatureAnimator;
            if (poseAnimator != null
                && poseAnimator.isActiveAndEnabled && poseAnimator.isInitialized
                && poseAnimator.runtimeAnimatorController != null
                && poseAnimator.layerCount > 0)
                return poseAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            return 0;
        }

        private static void RestoreCapturePose(EnemyAI enemy, Capture capture)
        {
            // A genuine kill is followed by native death and corpse handling;
            // the ordinary embrace gets only its own animation exit.
            if (capture.Killed || capture.PoseRestoreState == 0
                || enemy.isEnemyDead || Captures.ContainsKey(enemy)) return;
            // The Captures check above skips a monster that has already begun a new capture. The
            // animator checks mirror CapturePoseState, and the blend runs on layer 0 only.
            var animator = enemy.creatureAnimator;
            if (animator == null || !animator.isActiveAndEnabled || !animator.isInitialized
                || animator.runtimeAnimatorController == null || animator.layerCount == 0)
                return;
            // Blend back to the state sampled when the embrace began.
            animator.CrossFadeInFixedTime(capture.PoseRestoreState,
                CapturePoseBlendSeconds, 0);
            BlacksiteDiagnostics.Log("Monster", $"capture pose cancelled kind={capture.Kind}, " +
                                                $"enemy={enemy.GetType().Name}, " +
                                                $"state={capture.PoseRestoreState}.");
        }
        // Every client applies the action, authority's brain and victim
        // included, so the native behaviours see the same state everywhere.
        internal static void ApplyEvent(EnemyAI enemy, BlacksiteSoldierAI soldier, Event action)
        {
            // Runs on the authority through Publish and on clients from the RPC. A null on either
            // side drops the event.
            if (enemy == null || soldier == null) return;
            if (action == Event.Acquire)
            {
                // A client first learns of a lease here, so BeginLease runs on clients as well. On
                // the authority, Acquire has already created the entry.
                if (!Pursuits.TryGetValue(enemy, out var pursuit))
                {
                    Pursuits[enemy] = pursuit = new Pursuit { Soldier = soldier, SeenAt = Time.time };
                    BeginLease(enemy);
                }
                pursuit.Soldier = soldier;
                // A three-second expiry. The authority rebroadcasts Acquire each second, which
                // keeps client leases from lapsing in OwnsStrategy.
                pursuit.Expires = Time.time + 3f;
                // While leased, the native brain does not steer toward its own target player.
                enemy.movingTowardsTargetPlayer = false;
                return;
            }
            if (action == Event.Release)
            {
                // A release naming an earlier soldier leaves alone a lease that has since been
                // handed to someone else.
                if (Pursuits.TryGetValue(enemy, out var released)
                    && released.Soldier == soldier) Pursuits.Remove(enemy);
                // The nutcracker lowers its gun only once no lease remains.
                if (enemy is NutcrackerEnemyAI lowered && !Pursuits.ContainsKey(enemy))
                    LowerGun(lowered);
                return;
            }
            if (action == Event.EndCapture)
            {
                // The soldier must match too, so a late EndCapture for an earlier victim cannot
                // clear a newer capture.
                if (Captures.TryGetValue(enemy, out var capture) && capture.Soldier == soldier)
                    ClearCapture(enemy, capture);
                return;
            }
            // A consumed soldier is hidden, and the giant gets its bloody face.
            if (action == Event.Consumed)
            {
                // Hides the soldier's body on every peer.
                soldier.HideConsumedSoldier();
                if (enemy is ForestGiantAI swallower && swallower.bloodOnFaceDecal != null)
                    swallower.bloodOnFaceDecal.enabled = true;
                return;
            }
            // A direct encounter skips the chase: the native strike acts now.
            if (action == Event.SpiderHit && enemy is SandSpiderAI spider)
            {
                // Spider: resets its hit timer, overrides the animation for 0.8, triggers the
                // attack and plays its sound.
                Write(spider, "timeSinceHittingPlayer", 0f);
                spider.overrideAnimation = 0.8f;
                spider.creatureAnimator?.SetTrigger("attack");
                Play(spider.creatureSFX, spider.attackSFX);
                return;
            }
            if (action == Event.ButlerHit && enemy is ButlerEnemyAI butler)
            {
                // Butler: also stamps timeSinceStealthStab with the current realtime.
                Write(butler, "timeSinceHittingPlayer", 0f);
                Write(butler, "timeSinceStealthStab", Time.realtimeSinceStartup);
                butler.creatureAnimator?.SetTrigger("Stab");
                butler.stabBloodParticle?.Play();
                // The stab sound is the first clip of the enemy type, used only when that list is
                // not empty.
                if (butler.enemyType != null && butler.enemyType.audioClips.Length > 0)
                    Play(butler.creatureSFX, butler.enemyType.audioClips[0]);
                return;
            }
            // The barber's snip stops him and delays his next beat.
            if (action == Event.BarberHit && enemy is ClaySurgeonAI barber)
            {
                // Speed and beat changes run only on the authority. The snare and snip timers and
                // the effects run on every peer.
                if (Authority())
                {
                    if (barber.agent != null) barber.agent.speed = 0f;
                    Write(barber, "beatTimer", Read<float>(barber, "beatTimer") + 2f);
                }
                // Example: a snareIntervalTimer of 3.2 becomes min(5.2, 4) = 4.
                Write(barber, "snareIntervalTimer", Mathf.Min(Read<float>(barber, "snareIntervalTimer") + 2f, 4f));
                Write(barber, "timeSinceSnip", 0f);
                barber.creatureAnimator?.SetTrigger("snip");
                Play(barber.creatureSFX, barber.snipScissors);
                return;
            }
            if (action == Event.JesterHit && enemy is JesterAI jester)
            {
                // The jester's strike only plays its kill sound; the damage comes from Contact.
                Play(jester.creatureSFX, jester.killPlayerSFX);
                return;
            }
            if (action == Event.CrawlerHit && enemy is CrawlerAI crawler)
            {
                // Crawler: resets its bite clock and sets agentSpeedWithNegative to −0.5, then
                // plays the hit animation and bite sound.
                Write(crawler, "timeSinceHittingPlayer", 0f);
                Write(crawler, "agentSpeedWithNegative", -0.5f);
                crawler.creatureAnimator?.SetTrigger("HitPlayer");
                Play(crawler.creatureVoice, crawler.bitePlayerSFX);
                return;
            }
            // Grab events reach this point. At most one capture per captor and one per victim
            // exists on this peer.
            if (Captures.ContainsKey(enemy) || VictimCaptured(soldier)) return;
            // The flea's first bite is due 2 s after the cling starts; other kinds ignore
            // NextDamage.
            Captures[enemy] = new Capture
            {
                Soldier = soldier, Kind = action, Started = Time.time,
                NextDamage = Time.time + 2f,
                PoseRestoreState = CapturePoseState(enemy),
            };
            // Called once the record exists, so the victim's presentation reflects the capture.
            soldier.RefreshMonsterCapturePresentation();
            enemy.movingTowardsTargetPlayer = false;
            // Speed is zeroed only when the agent is enabled and on the mesh.
            if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh) enemy.agent.speed = 0f;
            // Set for every grab kind; ClearCapture clears it unless the monster holds a real
            // player natively.
            enemy.inSpecialAnimation = true;
            if (action == Event.BrackenGrab && enemy is FlowermanAI bracken)
            {
                // He snaps the neck: the native kill animation and its audio.
                bracken.inKillAnimation = true;
                // The bracken's kill animation starts here. PoseCapture switches it to the carry
                // animation after 0.1 s.
                bracken.creatureAnimator?.SetBool("killing", true);
                Play(bracken.crackNeckAudio, bracken.crackNeckSFX);
            }
            else if (action == Event.GiantGrab && enemy is ForestGiantAI giant)
            {
                // The giant stops looking at its target and plays its eating animation.
                Write(giant, "inEatingPlayerAnimation", true);
                Write(giant, "lookingAtTarget", false);
                giant.creatureAnimator?.SetTrigger("EatPlayer");
            }
            else if (action == Event.DogGrab && enemy is MouthDogAI dog)
            {
                // inKillAnimation keeps suspicion and lunge asleep while the
                // native kill animation carries the victim.
                Write(dog, "inKillAnimation", true);
                // The dog's kill trigger and sound play while its inKillAnimation flag holds.
                dog.creatureAnimator?.SetTrigger("EndLungeKill");
                Play(dog.creatureVoice, dog.killPlayerSFX);
            }
            else if (action == Event.FleaCling && enemy is CentipedeAI centipede)
            {
                // Stop any ceiling coroutine, switch the agent off so the
                // flea can ride the victim, and take the native cling
                // animation and sound.
                if (Read<Coroutine>(centipede, "ceilingAnimationCoroutine") is Coroutine crawl)
                    centipede.StopCoroutine(crawl);
                // Clearing the stored coroutine and its started flag keeps the native code from
                // treating a ceiling sequence as still running.
                Write<Coroutine>(centipede, "ceilingAnimationCoroutine", null);
                Write(centipede, "startedCeilingAnimationCoroutine", false);
                centipede.clingingToCeiling = false;
                // The agent stays off until ClearCapture finds the mesh again.
                centipede.agent.enabled = false;
                centipede.creatureAnimator?.SetBool("clingingToPlayer", true);
                if (centipede.creatureSFX != null)
                {
                    centipede.creatureSFX.clip = centipede.clingToPlayer3D;
                    centipede.creatureSFX.Play();
                }
                // Switches to state 3 on this peer only; every peer reaches this line through its
                // own ApplyEvent.
                centipede.SwitchToBehaviourStateOnLocalClient(3);
            }
        }

        private static void Play(AudioSource source, AudioClip clip)
        {
            // A missing source or clip plays nothing and transmits nothing.
            if (source == null || clip == null) return;
            source.PlayOneShot(clip);
            // Every monster's own one-shots carry to walkie-talkies.
            WalkieTalkie.TransmitOneShotAudio(source, clip, 1f);
        }

        // Captors that ride their victim; only the flea's cling does.
        private static bool RidesVictim(Event kind) => kind == Event.FleaCling;

        internal static bool TryGetCaptureAnchor(EnemyAI captor, out Vector3 anchor)
        {
            // Only flea captures provide an anchor; other kinds, or a soldier with no look
            // transform, return false.
            anchor = default;
            if (captor is null || !Captures.TryGetValue(captor, out var capture)) return false;
            if (!RidesVictim(capture.Kind) || capture.Soldier == null) return false;
            // The soldier's look point, not the capsule root.
            var look = capture.Soldier.GetThreatLookTransform();
            if (look == null) return false;
            anchor = look.position;
            return true;
        }

        // Every client poses the captured soldier while the capture stands.
        internal static void PoseCapture(BlacksiteSoldierAI soldier)
        {
            // Only the first capture holding this soldier is handled. The loop breaks either way.
            EnemyAI done = null;
            foreach (var pair in Captures)
            {
                var enemy = pair.Key;
                var capture = pair.Value;
                if (capture.Soldier != soldier) continue;
                // The embrace ends when the captor goes, is stunned or leaves,
                // or after a timeout that is far longer for the flea's cling.
                if (!Active(enemy) || enemy.stunNormalizedTimer > 0f
                    || !SameWorld(enemy, soldier)
                    || Time.time - capture.Started > (capture.Kind == Event.FleaCling ? 300f : 10f))
                {
                    // The ending is deferred past the loop, because EndCapture changes Captures
                    // and would break the enumeration.
                    done = enemy;
                    break;
                }
                // After 0.1 s the bracken switches from kill to carry animation; the bools are
                // reset on each call after that.
                if (enemy is FlowermanAI && Time.time - capture.Started > 0.1f)
                {
                    // After the neck snap the bracken carries the body.
                    enemy.creatureAnimator?.SetBool("killing", false);
                    enemy.creatureAnimator?.SetBool("carryingBody", true);
                }
                if (enemy is CentipedeAI flea)
                {
                    // The flea is placed on the soldier's look point with the soldier's rotation,
                    // and its model is recentred.
                    var shoulder = soldier.GetThreatLookTransform();
                    flea.transform.SetPositionAndRotation(shoulder.position,
                        soldier.transform.rotation);
                    if (flea.modelContainer != null)
                        flea.modelContainer.localPosition = Vector3.zero;
                }
                else if (enemy is ForestGiantAI giant
                    && giant.holdPlayerPoint != null)
                    soldier.Navigator.PoseMonsterCapture(
                        giant.holdPlayerPoint.position,
                        giant.holdPlayerPoint.rotation);
                else if (enemy is MouthDogAI dog && dog.mouthGrip != null)
                    soldier.Navigator.PoseMonsterCapture(
                        dog.mouthGrip.position, dog.mouthGrip.rotation, alignHead: true);
                else if (enemy is FlowermanAI)
                    soldier.Navigator.PoseMonsterCapture(
                        enemy.transform.position + enemy.transform.forward * 0.65f,
                        enemy.transform.rotation);
                break;
            }
            // Only the authority broadcasts the end; other peers clear their own record locally.
            if (done is not null) EndCapture(done, Authority());
        }
        internal static void WebContact(SandSpiderWebTrap web, Collider collider)
        {
            // Authority only; a web marked broken acquires nothing.
            if (!Authority() || web == null || web.mainScript == null || Read<bool>(web, "webHasBeenBroken")) return;
            var soldier = collider.GetComponentInParent<BlacksiteSoldierAI>();
            if (!Living(soldier) || !SameWorld(web.mainScript, soldier)) return;
            // The slow applies on every web touch, even while the spider is already hunting.
            soldier.ApplySpiderWebSlow();
            var spider = web.mainScript;
            // A spider that is inactive or already leased is not re-acquired.
            if (!Active(spider) || Pursuits.ContainsKey(spider)) return;
            // Example: a touch at 12.0 s arms 12.5 s, and touches before then make no new
            // acquisition attempt.
            if (WebAcquire.TryGetValue(spider, out float acquireAt)
                && Time.time < acquireAt) return;
            // Armed before the BetterPlayer check, so an attempt that a nearer player blocks still
            // waits the full half second.
            WebAcquire[spider] = Time.time + WebReacquireSeconds;
            if (BetterPlayer(spider, soldier) == null) Acquire(spider, soldier);
        }
        // The blob's contact is a trigger, not monster movement: a ray along
        // its bone, widened into a non-allocating capsule.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SlimeAuthority() =>
            Authority() && MoonEscalationState.HasLivingBlacksiteSoldiers;
        internal static void SlimeRay(BlobAI blob, Ray ray, float boneDistance)
        {
            // Needs the authority, a living soldier somewhere on the moon, and a blob whose
            // footprint counts as dangerous.
            if (!SlimeAuthority() || !BlacksiteHazardFootprint.Dangerous(blob)) return;
            // The capsule stops where a wall cuts the ray short.
            float sample = Mathf.Max(0f, boneDistance - 1.55f);
            // Example: a bone distance of 5 m gives 3.45 m, and a sphere hit at 2 m shortens the
            // capsule to 2 m. A distance under 1.55 m collapses the capsule to the ray origin.
            if (Physics.SphereCast(ray, 0.7f,
                    out var cast, sample, 2312, QueryTriggerInteraction.Ignore))
                sample = cast.distance;
            // All layers and trigger colliders count, so soldier triggers are found as well as
            // solid bodies.
            int count = Physics.OverlapCapsuleNonAlloc(ray.origin, ray.GetPoint(sample),
                0.7f, SlimeTouches,
                ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var touched = SlimeTouches[i];
                // Each slot is cleared after reading, so the static buffer keeps no colliders from
                // earlier frames.
                SlimeTouches[i] = null;
                // Colliders with no soldier parent pass null, which SlimeContact rejects.
                SlimeContact(blob, touched != null ? touched.GetComponentInParent<BlacksiteSoldierAI>() : null);
            }
        }

        internal static void SlimeContact(BlobAI blob, BlacksiteSoldierAI soldier)
        {
            // Rejects soldiers who are disabled, dead, replicated dead, boarded or in another
            // world.
            if (!SlimeAuthority() || !BlacksiteHazardFootprint.Dangerous(blob)
                || soldier == null || !soldier.isActiveAndEnabled || soldier.isEnemyDead
                || soldier.ReplicatedDead || soldier.HasBoardedShip || !SameWorld(blob, soldier)) return;
            // Example: with a 0.25 s window, the same blob and soldier pair counts at most once
            // per quarter second.
            if (!SlimeHits.TryAccept(blob.GetInstanceID(), soldier.GetInstanceID(), Time.time,
                    0.25f)) return;
            soldier.ApplySlimeContactServer(blob);
        }

        /// <summary>
        /// A HashSet, so registering a soldier twice has no effect.
        /// </summary>
        internal static void Register(BlacksiteSoldierAI soldier) => Participants.Add(soldier);
        internal static void Unregister(BlacksiteSoldierAI soldier)
        {
            Participants.Remove(soldier);
            // Captors are gathered first because EndCapture changes Captures.
            Scratch.Clear();
            foreach (var pair in Captures)
                if (pair.Value.Soldier == soldier) Scratch.Add(pair.Key);
            foreach (var enemy in Scratch) EndCapture(enemy, Authority());
            // The soldier is also forgotten as prey.
            BlacksiteMonsterPrey.ForgetSoldier(soldier);
        }

        // Private fields are reached by their fixed names and then cached;
        // a missing one fails loudly.
        internal static T Read<T>(object instance, string name)
        {
            // Keyed by runtime type, so each subclass caches its own entry. AccessTools.Field also
            // finds fields declared on base types.
            var key = new ValueTuple<Type, string>(instance.GetType(), name);
            if (!Fields.TryGetValue(key, out var field))
                Fields[key] = field = AccessTools.Field(key.Item1, name)
                                      ?? throw new MissingFieldException(key.Item1.FullName, name);
            // A field whose type does not match T throws InvalidCastException here.
            return (T)field.GetValue(instance);
        }
        internal static void Write<T>(object instance, string name, T value)
        {
            // Reading first fills the cache and throws for a missing field before any write is
            // attempted.
            Read<T>(instance, name);
            Fields[new ValueTuple<Type, string>(instance.GetType(), name)].SetValue(instance, value);
        }
        /// <summary>
        /// Without a RoundManager instance, no peer is the authority.
        /// </summary>
        internal static bool Authority() =>
            RoundManager.Instance != null && RoundManager.Instance.IsServer;
        /// <summary>
        /// The sole producer of the living squad snapshot.
        /// </summary>
        private static void CollectSoldiers()
        {
            Soldiers.Clear();
            // The engine's null test also removes destroyed soldiers.
            Participants.RemoveWhere(soldier => soldier == null);
            foreach (var soldier in Participants)
                if (Living(soldier)) Soldiers.Add(soldier);
        }
        internal static bool Living(BlacksiteSoldierAI soldier) =>
            soldier != null && soldier.isActiveAndEnabled && soldier.HasReplicatedIdentity && !soldier.isEnemyDead
            && !soldier.ReplicatedDead && !soldier.HasBoardedShip;
        internal static bool IsPredatorPrey(BlacksiteSoldierAI soldier) =>
            Living(soldier) && !soldier.ReplicatedBoarded && !soldier.PredatorHeld
            && !VictimCaptured(soldier)
            && soldier.NetworkObject != null && soldier.NetworkObject.IsSpawned;
        internal static int CollectPredatorPrey(List<EnemyAI> buffer)
        {
            // Soldiers go into an EnemyAI list because BlacksiteSoldierAI is an EnemyAI.
            buffer.Clear();
            foreach (var soldier in Participants)
                if (IsPredatorPrey(soldier)) buffer.Add(soldier);
            return buffer.Count;
        }
        private static bool Active(EnemyAI enemy) =>
            enemy != null && enemy.isActiveAndEnabled && !enemy.isEnemyDead && enemy.ventAnimationFinished;
        private static bool SameWorld(EnemyAI enemy, BlacksiteSoldierAI soldier) => BlacksiteWorld.Same(enemy, soldier);
        internal static int WorldMask => StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : 268435712;
        internal static bool Clear(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, WorldMask, QueryTriggerInteraction.Ignore);
        private static Vector3 Eyes(EnemyAI enemy) =>
            enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up;
        private static bool Sees(EnemyAI enemy, BlacksiteSoldierAI soldier, float range, float angle = 80f)
        {
            // Example: a soldier 1.5 m away (2.25 squared, under 4) counts at any angle; at 10 m
            // the soldier must lie within the angle of the eye's forward and have a clear line.
            var delta = soldier.GetThreatLookTransform().position - Eyes(enemy);
            return SameWorld(enemy, soldier) && delta.sqrMagnitude <= range * range
                && (delta.sqrMagnitude < 4f || Vector3.Angle(enemy.eye != null ? enemy.eye.forward
                    : enemy.transform.forward, delta) <= angle) &&
                   Clear(Eyes(enemy), soldier.GetThreatLookTransform().position);
        }
        internal static bool SoldierSees(BlacksiteSoldierAI soldier, EnemyAI enemy,
            float range = 30f, float angle = 68f)
        {
            // A stunned or vision-blocked soldier sees nothing.
            if (!Living(soldier) || soldier.stunNormalizedTimer > 0f
                || soldier.MonsterVisionBlocked || !SameWorld(enemy, soldier)) return false;
            var eyes = soldier.GetThreatLookTransform().position;
            var chest = enemy.transform.position + Vector3.up * 0.6f;
            // Two targets: the chest 0.6 m up and a centre 1.6 m up, or 3 m for Spring Man. A
            // clear line to either is enough.
            var centre = enemy.transform.position + Vector3.up *
                (enemy is SpringManAI ? 3f : 1.6f);
            var delta = chest - eyes;
            // The target must be more than 0.3 m away and within range. The flattened delta must
            // lie under the cone angle from the soldier body's forward.
            return delta.sqrMagnitude > 0.09f && delta.sqrMagnitude <= range * range
                && Vector3.Angle(soldier.transform.forward,
                    Vector3.ProjectOnPlane(delta, Vector3.up)) < angle
                && (Clear(eyes, chest) || Clear(eyes, centre));
        }
        // Spring Man also freezes while a soldier watches him.
        internal static bool AddSoldierObservers(bool playersWatching, SpringManAI coil)
        {
            // Native watchers already freeze the coil; only without them are the soldiers checked.
            if (playersWatching) return true;
            // Refreshes the snapshot, since this runs outside UpdateRuntime's scan.
            CollectSoldiers();
            foreach (var soldier in Soldiers)
                if (SoldierSees(soldier, coil, 30f, 68f))
                    return true;
            return false;
        }
        /// <summary>
        /// Returns the first controlled, living, targetable player in this world whose camera is no
        /// farther from the monster's eyes than the soldier's look point and in a clear line. This
        /// is the first such player, not necessarily the nearest. Null means the soldier may be
        /// targeted.
        /// </summary>
        private static PlayerControllerB BetterPlayer(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            if (StartOfRound.Instance == null) return null;
            float own = Vector3.Distance(Eyes(enemy), soldier.GetThreatLookTransform().position);
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead
                    || player.inAnimationWithEnemy != null) continue;
                if (!enemy.PlayerIsTargetable(player, false, false, true) || !BlacksiteWorld.Same(player, enemy)) continue;
                float theirs = Vector3.Distance(Eyes(enemy), player.gameplayCamera.transform.position);
                if (theirs <= own && Clear(Eyes(enemy), player.gameplayCamera.transform.position)) return player;
            }
            return null;
        }
        // Whether this adapter, not the native brain, decides the monster's
        // strategy this frame; a stale pursuit is released here.
        internal static bool OwnsStrategy(EnemyAI enemy)
        {
            // A capture always owns the strategy, with no expiry check.
            if (Captures.ContainsKey(enemy)) return true;
            if (!Pursuits.TryGetValue(enemy, out var state)) return false;
            // A lapsed lease is released here, so asking can change state.
            if (!Active(enemy) || !Living(state.Soldier) || !SameWorld(enemy, state.Soldier)
                || Time.time > state.Expires)
            {
                Release(enemy);
                return false;
            }
            // A coil in its native cooldown yields the strategy but keeps its lease.
            if (enemy is SpringManAI coil && (coil.onCooldownPhase > 0f
                    || Read<bool>(coil, "setOnCooldown"))) return false;
            // The dog never pursues a soldier by this adapter's strategy.
            return enemy is not MouthDogAI;
        }
        private static bool AcquiredBy(EnemyAI enemy, BlacksiteSoldierAI soldier) =>
            Pursuits.TryGetValue(enemy, out var state) && state.Soldier == soldier;
        /// <summary>
        /// True while capturing, or while leased to a living soldier.
        /// </summary>
        internal static bool Hunts(EnemyAI enemy) =>
            enemy is not null && (Captures.ContainsKey(enemy)
                              || (Pursuits.TryGetValue(enemy, out var state) && Living(state.Soldier)));
        // Any soldier still alive and not boarded.
        internal static bool HasLivingParticipant()
        {
            // Unlike Living, this tests ReplicatedBoarded rather than HasBoardedShip.
            foreach (var soldier in Participants)
                if (soldier != null && soldier.isActiveAndEnabled && soldier.HasReplicatedIdentity
                    && !soldier.isEnemyDead && !soldier.ReplicatedDead
                    && !soldier.ReplicatedBoarded) return true;
            return false;
        }
        internal static bool HasNativePlayerCapture(EnemyAI enemy) =>
            enemy.inSpecialAnimationWithPlayer != null
            || (enemy is CentipedeAI flea && flea.clingingToPlayer != null);
        internal static bool IsCapturing(EnemyAI enemy) => enemy != null && Captures.ContainsKey(enemy);
        internal static bool VictimCaptured(BlacksiteSoldierAI soldier) =>
            (soldier != null && soldier.PredatorHeld && Authority()) || HasCaptureRecord(soldier);
        internal static bool HasCaptureRecord(BlacksiteSoldierAI soldier)
        {
            foreach (var capture in Captures.Values)
                if (capture.Soldier == soldier) return true;
            return false;
        }
        // The soldier this monster holds, if the capture is still live.
        internal static BlacksiteSoldierAI CaptureVictim(EnemyAI enemy)
        {
            // A killed capture reports no victim, so rescuers stop aiming at it.
            if (enemy is null || !Captures.TryGetValue(enemy, out var capture) || capture.Killed)
                return null;
            return capture.Soldier;
        }
        // The nearest capture whose elected rescuer is this soldier.
        internal static bool TryGetRescueAssignment(BlacksiteSoldierAI self, float radius,
            out BlacksiteSoldierAI victim, out EnemyAI captor)
        {
            victim = null;
            captor = null;
            // A missing soldier or a radius of zero or less gets no assignment.
            if (self == null || radius <= 0f) return false;
            float nearest = float.MaxValue;
            foreach (var pair in Captures)
            {
                var beastCaptor = pair.Key;
                var capture = pair.Value;
                var beastVictim = capture.Soldier;
                if (!Active(beastCaptor) || !Living(beastVictim)) continue;
                // The election runs for every capture visited. Asking for one soldier's assignment
                // can therefore change or clear the rescuers of other captures.
                ElectRescuer(beastCaptor, capture, radius);
                if (capture.Rescuer != self) continue;
                // Among captures assigned to this soldier, the one with the nearest victim wins.
                float distance = Vector3.Distance(beastVictim.transform.position,
                    self.transform.position);
                if (distance < nearest)
                {
                    nearest = distance;
                    victim = beastVictim;
                    captor = beastCaptor;
                }
            }
            return captor is not null;
        }
        /// <summary>
        /// True when another living soldier is the elected rescuer of a live capture.
        /// </summary>
        internal static bool RescuedByAnother(EnemyAI captor, BlacksiteSoldierAI self) =>
            captor is not null && Captures.TryGetValue(captor, out var capture)
            && !capture.Killed && capture.Rescuer is not null && capture.Rescuer != self
            && Living(capture.Rescuer);

        // Keep the current rescuer while eligible, else elect the nearest
        // eligible soldier not already rescuing someone else.
        private static void ElectRescuer(EnemyAI captor, Capture capture, float radius)
        {
            var previous = capture.Rescuer;
            bool retained = previous is not null;
            // A current rescuer is checked first; a null reason keeps it and skips the search.
            string reason = retained ? RescueRefusal(previous, captor, capture, radius) : null;
            if (retained && reason == null) return;
            var victim = capture.Soldier;
            BlacksiteSoldierAI best = null;
            float nearest = float.MaxValue;
            foreach (var soldier in Participants)
            {
                // The refused previous rescuer is excluded, as is any soldier already rescuing
                // another live capture.
                if (soldier == previous || RescueRefusal(soldier, captor, capture, radius) != null
                    || RescuesAnother(soldier, captor)) continue;
                float distance = Vector3.Distance(soldier.transform.position,
                    victim.transform.position);
                if (distance < nearest) { best = soldier; nearest = distance; }
            }
            // No candidate and no earlier rescuer leaves nothing to change or log.
            if (best == null && !retained) return;
            // When the earlier rescuer was refused and no one replaces them, this clears the
            // rescuer, logged as a handoff to none.
            capture.Rescuer = best;
            capture.RescuerSince = best != null ? Time.time : 0f;
            if (!BlacksiteDiagnostics.Enabled) return;
            if (!retained)
                BlacksiteDiagnostics.Log("Rescue", $"assign victim={victim.MemberIndex}, " +
                                                   $"rescuer={best.MemberIndex}, distance={nearest:0.00}, " +
                                                   $"captor={captor.GetType().Name}.");
            else
                BlacksiteDiagnostics.Log("Rescue", $"handoff victim={victim.MemberIndex}, " +
                                                   $"from={previous.MemberIndex}, " +
                                                   $"to={(best != null ? best.MemberIndex.ToString() : "none")}, " +
                                                   $"cause={reason}.");
        }
        private static string RescueRefusal(BlacksiteSoldierAI soldier, EnemyAI captor,
            Capture capture, float radius)
        {
            // The order of the checks sets the logged reason; the first failing check wins.
            if (!Living(soldier) || !Participants.Contains(soldier)) return "dead";
            if (VictimCaptured(soldier)) return "captured";
            if (soldier.Navigator.IsStranded) return "stranded";
            if (!soldier.UsesBaton) return "ineligible";
            // The range check uses the distance to the victim, not to the captor.
            if (!BlacksiteWorld.Same(soldier, capture.Soldier)
                || !BlacksiteCombatPolicy.RescueTakesPriority(
                    Vector3.Distance(soldier.transform.position, capture.Soldier.transform.position),
                    radius)) return "out-of-range";
            if (soldier.RescueApproachBlocked(captor)) return "blocked";
            if (!soldier.CanConsiderRescueCaptor(captor)) return "ineligible";
            return null;
        }
        private static bool RescuesAnother(BlacksiteSoldierAI soldier, EnemyAI captor)
        {
            foreach (var pair in Captures)
                if (pair.Key != captor && pair.Value.Rescuer == soldier && Active(pair.Key)
                    && !pair.Value.Killed) return true;
            return false;
        }

        // One watching soldier per gazing monster; a watcher stays while it
        // still can watch.
        internal static void ElectWatchers(BlacksiteWorldModel world, List<BlacksiteSoldierAI> members)
        {
            // Only monsters whose capability marks them as gaze monsters get a watcher.
            if (RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null) return;
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                var capability = BlacksiteMonsterCapabilities.For(enemy);
                if (!capability.Gaze) continue;
                bool hadWatcher = Watchers.TryGetValue(enemy, out var watcher);
                // A watcher that can still watch an active monster is kept, with no new election.
                if (hadWatcher && Active(enemy) && watcher.CanWatch(enemy, capability.ReactionRange))
                    continue;
                // The monster is worth watching when it had a watcher, is in the world model, is
                // hunting, or, in the loop below, a member sees it.
                bool reachable = Active(enemy) &&
                    (hadWatcher
                     || world.TryGet(enemy.NetworkObjectId, out _)
                     || Hunts(enemy));
                BlacksiteSoldierAI best = null;
                float nearest = float.MaxValue;
                if (Active(enemy))
                    foreach (var soldier in members)
                    {
                        reachable |= SoldierSees(soldier, enemy,
                            capability.ReactionRange, capability.ReactionConeDegrees);
                        // Soldiers already watching any monster are skipped, including this
                        // monster's previous watcher, which is still in the table.
                        if (Watchers.ContainsValue(soldier) ||
                            !soldier.CanWatch(enemy, capability.ReactionRange)) continue;
                        // Score example: a moving soldier 5 m away scores 2005, an idle acquirer
                        // 20 m away 20, and another idle soldier 5 m away 1005, so the acquirer is
                        // chosen.
                        float score = (soldier.Navigator.AgentVelocity >= 0.2f ? 2000f
                            : AcquiredBy(enemy, soldier) ? 0f : 1000f) +
                            Vector3.Distance(soldier.transform.position, enemy.transform.position);
                        if (score < nearest) { best = soldier; nearest = score; }
                    }
                // The old watcher is removed before the new one is stored, even when the same
                // soldier could be re-elected next time.
                if (hadWatcher && Watchers.Remove(enemy)) LogWatch(watcher, enemy, "released");
                if (reachable && best != null) { Watchers[enemy] = best; LogWatch(best, enemy, "elected"); }
            }
        }
        private static bool ElectedWatcher(EnemyAI coil, BlacksiteSoldierAI soldier) =>
            Watchers.TryGetValue(coil, out var watcher) && watcher == soldier;
        private static void LogWatch(BlacksiteSoldierAI watcher, EnemyAI coil, string reason)
        {
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Monster", $"watch kind=Coil watcher={watcher.MemberIndex} " +
                                                    $"reason={reason} entity={coil.NetworkObjectId}");
        }
        private static string RescueReleaseCause(EnemyAI enemy, Capture capture)
        {
            var victim = capture.Soldier;
            // The first matching cause is reported, in this order.
            if (!Active(enemy)) return "captor-lost";
            if (enemy.stunNormalizedTimer > 0f) return "hit";
            if (victim == null || victim.isEnemyDead || victim.ReplicatedDead || capture.Killed)
                return "victim-dead";
            if (victim.HasBoardedShip || !SameWorld(enemy, victim)) return "victim-left";
            return "ended";
        }
        internal static void Reset()
        {
            // Predator holds and masked state go first, then captures end with a broadcast on the
            // authority, then leases are released.
            BlacksiteMonsterPrey.ReleaseHoldsServer();
            MaskedVsSoldiers.Reset();
            Scratch.Clear();
            Scratch.AddRange(Captures.Keys);
            foreach (var enemy in Scratch) EndCapture(enemy, Authority());
            Scratch.Clear();
            Scratch.AddRange(Pursuits.Keys);
            foreach (var enemy in Scratch) Release(enemy);
            // Tables are cleared after the loops in case an entry survived them. Type-keyed caches
            // such as Fields and ContactRowCache are kept, since they depend only on types.
            Captures.Clear();
            Pursuits.Clear();
            Watchers.Clear();
            NextHit.Clear();
            WebAcquire.Clear();
            Guns.Clear();
            SlimeHits.Clear();
            Soldiers.Clear();
            Participants.Clear();
            _nextScan = 0f;
            _crankingJesterKnown = false;
            GenericContactLogged.Clear();
            BlacksiteHitResolver.Reset();
        }
        internal static void UpdateRuntime()
        {
            // The whole runtime is server-only; clients only replay events.
            if (!Authority()) return;
            using (var monsterAi = new MoonContractTimingScope("Blacksite.Monsters.Captures"))
            {
                // Capture, masked and predator ticks run on every call; the pursuit and
                // acquisition scans below run at most every 0.2 s.
                TickCaptures();
                MaskedVsSoldiers.TickServer();
                BlacksiteMonsterPrey.TickHoldsServer();
            }
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.2f;
            using (var collectSoldiers = new MoonContractTimingScope("Blacksite.Monsters.CollectSoldiers")) CollectSoldiers();
            long pursuitsStarted = MoonContractTimingScope.Timestamp();
            Scratch.Clear();
            Scratch.AddRange(Pursuits.Keys);
            foreach (var enemy in Scratch)
            using (var target = new MoonContractTimingScope("Blacksite.Monsters.PursuitTarget"))
            {
                // OwnsStrategy is called for its side effect of releasing lapsed leases. A monster
                // that merely yields its strategy, such as a dog or a cooling coil, keeps its
                // pursuit and is still ticked.
                if (!OwnsStrategy(enemy) && !Pursuits.ContainsKey(enemy)) continue;
                if (!Pursuits.TryGetValue(enemy, out var state)) continue;
                if (Captures.ContainsKey(enemy)) continue;
                // A soldier held by a predator is no longer prey here.
                if (state.Soldier.PredatorHeld)
                {
                    Release(enemy);
                    continue;
                }
                // A real player at least as close takes precedence, and Release hands that player
                // to the brain.
                if (BetterPlayer(enemy, state.Soldier) != null)
                {
                    Release(enemy);
                    continue;
                }
                // A jester that leaves its chase phase lets go.
                if (enemy is JesterAI pursuedJester && pursuedJester.currentBehaviourStateIndex != 2)
                {
                    Release(enemy);
                    continue;
                }
                // The giant sees 50 m, every other monster 30 m, within 100 degrees.
                if (Sees(enemy, state.Soldier, enemy is ForestGiantAI ? 50f : 30f, 100f))
                {
                    state.LastSeen = state.Soldier.transform.position;
                    state.SeenAt = Time.time;
                }
                // Example: last seen at 30 s, the lease is released at the first scan after 38 s.
                if (Time.time - state.SeenAt > 8f) { Release(enemy); continue; }
                // Refreshed on each surviving scan, so the 3 s expiry only lapses once scans stop.
                state.Expires = Time.time + 3f;
                // If another peer took ownership during the lease, the server takes it back.
                if (state.ClaimedOwner && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned
                    && enemy.NetworkObject.OwnerClientId != NetworkManager.ServerClientId)
                    enemy.ChangeOwnershipOfEnemy(NetworkManager.ServerClientId);
                // Once a second, clients get their lease refreshed and the soldier reassesses the
                // threat.
                if (Time.time >= state.NextSync)
                {
                    state.NextSync = Time.time + 1f;
                    // Refresh the lease on every client once a second.
                    Publish(enemy, state.Soldier, Event.Acquire);
                    ReactToAcquisition(enemy, state.Soldier, out _);
                }
                // The 0.2 s delta matches the scan interval, so the bracken and butler accumulate
                // real seconds.
                using (var tickPursuit = new MoonContractTimingScope("Blacksite.Monsters.TickPursuit"))
                    TickPursuit(enemy, state, 0.2f);
            }
            MoonContractTimingScope.Record("Blacksite.Monsters.Pursuits", pursuitsStarted);
            // Cleared here so the flag reflects only this pass.
            _crankingJesterKnown = false;
            var spawned = RoundManager.Instance.SpawnedEnemies;
            if (spawned == null) return;
            long acquireStarted = MoonContractTimingScope.Timestamp();
            foreach (var enemy in spawned)
            using (var acquire = new MoonContractTimingScope("Blacksite.Monsters.AcquireTarget"))
            {
                // A stun timer of 0 or more means stunned here, matching ContactGatesOpen's "< 0"
                // test for not stunned.
                if (!BlacksiteMonsterCapabilities.For(enemy).LeasedMotor || !Active(enemy)
                    || enemy.stunNormalizedTimer >= 0f || Captures.ContainsKey(enemy)) continue;
                if (enemy is JesterAI jester)
                {
                    // A cranking jester within 30 m of a soldier tells the
                    // squad to hurry.
                    if (jester.currentBehaviourStateIndex == 1 && !_crankingJesterKnown)
                        foreach (var soldier in Soldiers)
                            if (SameWorld(jester, soldier) && (jester.transform.position
                                 - soldier.transform.position).sqrMagnitude <= 900f)
                            {
                                _crankingJesterKnown = true;
                                if (BlacksiteDiagnostics.Enabled)
                                    BlacksiteDiagnostics.LogRateLimited(
                                        $"monster.jester.aware.{jester.GetInstanceID()}",
                                        5f, "Monster",
                                        $"jester aware: id={jester.GetInstanceID()}, " +
                                        $"state=cranking, member={soldier.MemberIndex}, " +
                                        "squad=hurry, salvageFallback=skipped.");
                                break;
                            }
                    // Only a popped jester hunts.
                    if (jester.currentBehaviourStateIndex != 2) continue;
                }
                // Dogs are never leased by this scan; they react only through contact and
                // ForceAggro.
                if (enemy is MouthDogAI) continue;
                // A flea is allowed through while in a special animation, since its ceiling state
                // uses one.
                if (enemy.inSpecialAnimationWithPlayer != null
                    || (enemy.inSpecialAnimation && enemy is not CentipedeAI))
                    continue;
                if (Pursuits.ContainsKey(enemy)) continue;
                // A flea is leased only from the ceiling or from its state 2.
                if (enemy is CentipedeAI ceiling && !ceiling.clingingToCeiling
                    && ceiling.currentBehaviourStateIndex != 2) continue;
                // An idle butler only turns on someone alone with him.
                if (enemy is ButlerEnemyAI butler && butler.currentBehaviourStateIndex != 2
                    && Read<float>(butler, "berserkModeTimer") <= 0f && NearbyPeople(enemy) != 1)
                    continue;
                BlacksiteSoldierAI best = null;
                float nearest = float.MaxValue;
                long candidatesStarted = MoonContractTimingScope.Timestamp();
                // Picks the nearest soldier by squared distance who passes the type's rule. By
                // default that is sight within 40 m for the giant and 20 m for others at the
                // default 80°, with no better player.
                foreach (var soldier in Soldiers)
                    if (Living(soldier) && !VictimCaptured(soldier) && SameWorld(enemy, soldier)
                        && enemy switch
                        {
                            // The masked keeps his own acquisition rule.
                            MaskedPlayerEnemy masked => MaskedVsSoldiers.MayAcquire(masked, soldier),
                            // A ceiling flea drops only onto a soldier beneath it.
                            CentipedeAI flea when flea.clingingToCeiling
                                => UnderFlea(flea, soldier),
                            _ => Sees(enemy, soldier,
                                enemy is ForestGiantAI ? 40f : 20f)
                        }
                        && (enemy.transform.position - soldier.transform.position).sqrMagnitude
                           < nearest && BetterPlayer(enemy, soldier) == null)
                    {
                        best = soldier;
                        nearest = (enemy.transform.position - soldier.transform.position).sqrMagnitude;
                    }
                MoonContractTimingScope.Record("Blacksite.Monsters.SoldierCandidates",
                    candidatesStarted);
                // Acquire may still refuse, for example a masked or a predator-held soldier.
                if (best != null) Acquire(enemy, best);
            }
            MoonContractTimingScope.Record("Blacksite.Monsters.Acquire", acquireStarted);
            using (var cleanup = new MoonContractTimingScope("Blacksite.Monsters.Cleanup"))
            {
                // Entries for destroyed, disabled or dead monsters are pruned from the per-monster
                // tables.
                Scratch.Clear();
                foreach (var enemy in NextHit.Keys)
                    if (enemy == null || !enemy.isActiveAndEnabled || enemy.isEnemyDead) Scratch.Add(enemy);
                foreach (var enemy in Scratch) NextHit.Remove(enemy);
                Scratch.Clear();
                foreach (var enemy in WebAcquire.Keys)
                    if (enemy == null || !enemy.isActiveAndEnabled || enemy.isEnemyDead) Scratch.Add(enemy);
                foreach (var enemy in Scratch) WebAcquire.Remove(enemy);
                Scratch.Clear();
                foreach (var gunner in Guns.Keys)
                    if (gunner == null || !gunner.isActiveAndEnabled || gunner.isEnemyDead) Scratch.Add(gunner);
                foreach (var enemy in Scratch) Guns.Remove((NutcrackerEnemyAI)enemy);
            }
        }
        // Grabber rescue cannot wait two scans: the brain gets the target
        // immediately.
        internal static void ForceAggro(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // Authority only, for leased-motor monsters and a living, unheld soldier in the same
            // world.
            if (!Authority() || !BlacksiteMonsterCapabilities.For(enemy).LeasedMotor || !Active(enemy)
                || !Living(soldier) || soldier.PredatorHeld || !SameWorld(enemy, soldier)) return;
            // The dog only hears a noise at the soldier; it is not leased.
            if (enemy is MouthDogAI dog) { dog.DetectNoise(soldier.transform.position, 1f); return; }
            // Monsters that cannot act on the soldier right now stay as they are.
            if (enemy is CentipedeAI centipede && !centipede.clingingToCeiling
                    && centipede.currentBehaviourStateIndex != 2
                || enemy is JesterAI jester && jester.currentBehaviourStateIndex != 2
                || enemy is CrawlerAI && !Clear(Eyes(enemy), soldier.GetThreatLookTransform().position)
                || Captures.ContainsKey(enemy) || BetterPlayer(enemy, soldier) != null) return;
            // A monster already hunting a living soldier keeps its target; a butler only has its
            // berserk timer refreshed to 8 s.
            if (Pursuits.TryGetValue(enemy, out var state) && Living(state.Soldier))
            {
                if (enemy is ButlerEnemyAI) Write(enemy, "berserkModeTimer", 8f);
                return;
            }
            Acquire(enemy, soldier);
            // The butler enters its state 2 with 8 s of berserk.
            if (enemy is ButlerEnemyAI) { Write(enemy, "berserkModeTimer", 8f); SetState(enemy, 2); }
            // The bracken enters state 2 with a full anger meter of 8, which TickPursuit drains at
            // 1 per second.
            if (enemy is FlowermanAI bracken) { bracken.angerMeter = 8f; SetState(enemy, 2); }
        }
        private static void Acquire(EnemyAI enemy, BlacksiteSoldierAI soldier)
        {
            // Captors and held soldiers are not leased.
            if (Captures.ContainsKey(enemy) || soldier.PredatorHeld) return;
            if (enemy is MaskedPlayerEnemy masked && !MaskedVsSoldiers.MayAcquire(masked, soldier))
                return;
            // Replaces any existing lease outright, with a fresh 3 s expiry.
            var state = new Pursuit { Soldier = soldier, LastSeen = soldier.transform.position,
                SeenAt = Time.time, Expires = Time.time + 3f };
            Pursuits[enemy] = state;
            // The server takes the body over while the lease lasts and
            // remembers who owned it before.
            if (enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
            {
                // The owner is recorded before the server takes the body over, so Release can give
                // it back.
                state.PreviousOwner = enemy.NetworkObject.OwnerClientId;
                state.ClaimedOwner = true;
                if (enemy.NetworkObject.OwnerClientId != NetworkManager.ServerClientId)
                    enemy.ChangeOwnershipOfEnemy(NetworkManager.ServerClientId);
            }
            // Starts the chase from zero; ApplyEvent on this peer will find the entry already
            // present and skip a second BeginLease.
            BeginLease(enemy);
            // A flea on the ceiling drops through its native fall.
            if (enemy is CentipedeAI ceilingFlea && ceilingFlea.clingingToCeiling)
                ceilingFlea.TriggerCentipedeFallServerRpc(0ul);
            // Other monsters enter the native state closest to a chase.
            else if (enemy is SandSpiderAI) SetState(enemy, 2);
            else if (enemy is SpringManAI coil && coil.onCooldownPhase <= 0f
                  && !Read<bool>(coil, "setOnCooldown")) SetState(enemy, 1);
            else if (enemy is ForestGiantAI) SetState(enemy, 1);
            else if (enemy is CadaverBloomAI) SetState(enemy, 0);
            else if (enemy is MaskedPlayerEnemy) SetState(enemy, 0);
            // Publishes after the state switch, so clients receive the lease once the native state
            // is set.
            Publish(enemy, soldier, Event.Acquire);
            soldier.NoteAdapterAcquireServer(enemy,
                Vector3.Distance(enemy.transform.position, soldier.transform.position));
            // The soldier's reaction is computed on the server at acquisition and logged as its
            // intent.
            var intent = ReactToAcquisition(enemy, soldier, out var reason);
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.LogRateLimited(
                    $"monster.acquire.{enemy.GetInstanceID()}.{soldier.MemberIndex}",
                    2f, "Monster",
                    $"acquire type={enemy.GetType().Name}, member={soldier.MemberIndex}, " +
                    $"position={state.LastSeen}, intent={intent}, reason={reason}.");
        }

        private static BlacksiteThreatIntent ReactToAcquisition(EnemyAI enemy,
            BlacksiteSoldierAI soldier, out string reason)
        {
            // A monster the registry cannot describe yields Ignore with reason "gone".
            if (!BlacksiteThreatAdapterRegistry.DescribeClass(enemy, soldier,
                    out var threat, out var state))
            {
                reason = "gone";
                return BlacksiteThreatIntent.Ignore;
            }
            // The soldier is flagged as the elected watcher when ElectWatchers chose them for this
            // monster.
            var facts = new BlacksiteSquadContext(false, false, ElectedWatcher(enemy, soldier),
                true, false,
                BlacksiteThreatAdapterRegistry.WarningFireOpen(enemy, soldier));
            // The role follows the soldier's weapon: baton means Melee, otherwise Rifle.
            var response = BlacksiteThreatResponsePolicy.DecideAcquired(in threat, state,
                soldier.UsesBaton ? BlacksiteEngagementRole.Melee
                                  : BlacksiteEngagementRole.Rifle,
                BlacksiteThreatProximity.None, in facts, out reason);
            // An engaging response counts as being attacked.
            if (response.Engages) soldier.NotifyAttackedByEnemy(enemy);
            return response.Intent;
        }

        // Ends the lease and hands the monster back to its native brain.
        private static void Release(EnemyAI enemy)
        {
            // "is null" tests the raw reference. The "== null" below uses the engine test, so a
            // destroyed monster has its entry removed and nothing more.
            if (enemy is null || !Pursuits.TryGetValue(enemy, out var state)) return;
            Pursuits.Remove(enemy);
            if (enemy == null) return;
            // A released nutcracker forgets its gun clock.
            if (enemy is NutcrackerEnemyAI gunner) Guns.Remove(gunner);
            // A client only stops the native move; the authority's Release event follows.
            if (!Authority()) { enemy.movingTowardsTargetPlayer = false; return; }
            // Publish here finds no pursuit left, so clients that still hold one remove it through
            // the soldier match.
            Publish(enemy, state.Soldier, Event.Release);
            if (state.Soldier == null && enemy is NutcrackerEnemyAI lowered) LowerGun(lowered);
            // While it holds a real player natively, the brain keeps its own target, ownership and
            // state.
            if (HasNativePlayerCapture(enemy)) return;
            // Hand the native brain a real player it prefers, if any.
            var nearest = Living(state.Soldier) ? BetterPlayer(enemy, state.Soldier) : null;
            if (nearest != null)
            {
                enemy.targetPlayer = nearest;
                if (enemy is ForestGiantAI giant) giant.chasingPlayer = nearest;
            }
            // Give the body back to that player or to its previous owner.
            if (state.ClaimedOwner && enemy is not MaskedPlayerEnemy
                && enemy.NetworkObject is { IsSpawned: true } netobj
                && NetworkManager.Singleton != null)
            {
                // The preferred player's client gets ownership, otherwise the previous owner. This
                // happens only if that client is still connected and does not already own the
                // monster.
                ulong preferred = nearest != null ? nearest.actualClientId : state.PreviousOwner;
                if (NetworkManager.Singleton.ConnectedClients.ContainsKey(preferred)
                    && netobj.OwnerClientId != preferred) enemy.ChangeOwnershipOfEnemy(preferred);
            }
            // Without a player, most brains return to their idle state.
            if (nearest == null && !enemy.isEnemyDead && enemy is not SpringManAI
                && enemy is not MouthDogAI && enemy is not JesterAI
                && !Captures.ContainsKey(enemy)) SetState(enemy, 0);
            // The crawler keeps its native move only when a real player was handed over.
            if (enemy is CrawlerAI crawler)
            {
                // The crawler keeps chasing only a real player.
                crawler.moveTowardsDestination = false;
                crawler.movingTowardsTargetPlayer = nearest != null;
                return;
            }
            enemy.movingTowardsTargetPlayer = false;
        }

        private static void SetState(EnemyAI enemy, int state)
        {
            // An unchanged state sends no RPC.
            if (enemy.currentBehaviourStateIndex == state) return;
            enemy.SwitchToBehaviourStateOnLocalClient(state);
            // Switched locally first, then mirrored to clients when spawned.
            if (enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                enemy.SwitchToBehaviourClientRpc(state);
        }

        internal static void NotifySoldierUnavailable(BlacksiteSoldierAI fallen)
        {
            // Authority only; nothing happens when no lease names the fallen soldier.
            if (!Authority() || fallen == null) return;
            HandoffLeases.Clear();
            foreach (var pair in Pursuits)
                if (pair.Value.Soldier == fallen) HandoffLeases.Add(pair.Key);
            if (HandoffLeases.Count == 0) return;
            HandoffCandidates.Clear();
            foreach (var soldier in Participants)
                if (Living(soldier)) HandoffCandidates.Add(soldier);
            foreach (var enemy in HandoffLeases)
            {
                // Only monsters whose capability marks them as squad hunters are handed over;
                // others keep their lease until it lapses.
                if (!Active(enemy) || !Pursuits.TryGetValue(enemy, out var state)
                    || !BlacksiteMonsterCapabilities.For(enemy).SquadHunter) continue;
                // Hand the lease to the nearest visible free soldier within 20 m.
                BlacksiteSoldierAI best = null;
                // 400 is 20 m squared. Candidates must be closer than the current best,
                // uncaptured, visible within 20 m at any angle, and not outranked by a player.
                float nearest = 400f;
                foreach (var soldier in HandoffCandidates)
                {
                    float distance = (enemy.transform.position - soldier.transform.position)
                        .sqrMagnitude;
                    if (distance >= nearest || VictimCaptured(soldier)
                        || !Sees(enemy, soldier, 20f, 180f)
                        || BetterPlayer(enemy, soldier) != null) continue;
                    best = soldier;
                    nearest = distance;
                }
                if (best == null) continue;
                // The pursuit is retargeted in place, keeping its ownership claim, NextSync and
                // Interest.
                state.Soldier = best;
                state.LastSeen = best.transform.position;
                state.SeenAt = Time.time;
                state.Expires = Time.time + 3f;
                bool swivel = enemy is CrawlerAI;
                // The crawler's bite clock starts from zero for the new victim.
                if (swivel) Write(enemy, "timeSinceHittingPlayer", 0f);
                // The Acquire event sets the new soldier on every peer's pursuit.
                Publish(enemy, best, Event.Acquire);
                BlacksiteDiagnostics.Log("Monster", $"handoff type={enemy.GetType().Name}, " +
                                                    $"previous={fallen.MemberIndex}, member={best.MemberIndex}; " +
                                                    (swivel ? "bite clock reset for the new victim."
                                                            : "native combat clocks retained."));
            }
            HandoffLeases.Clear();
            HandoffCandidates.Clear();
        }
        internal static void NotifySoldierHeld(BlacksiteSoldierAI held)
        {
            // A held soldier stops being prey at once, or the brains would
            // pursue a held body.
            if (!Authority() || held == null) return;
            // Gathered first because Release removes Pursuits entries.
            HeldLeases.Clear();
            foreach (var pair in Pursuits)
                if (pair.Value.Soldier == held) HeldLeases.Add(pair.Key);
            foreach (var enemy in HeldLeases) Release(enemy);
            HeldLeases.Clear();
        }

        // A brand-new lease must start its chase from zero; stop every
        // AISearchRoutine in the behaviour.
        private static void BeginLease(EnemyAI enemy)
        {
            // Every AISearchRoutine in progress on the monster is stopped, so it does not keep
            // searching while leased.
            StopSearches(enemy);
            if (enemy is CrawlerAI crawler)
            {
                // The crawler's native chase entry, without its player-only reads.
                Write(crawler, "hasEnteredChaseMode", true);
                Write(crawler, "lostPlayerInChase", false);
                crawler.noticePlayerTimer = 0f;
                crawler.useSecondaryAudiosOnAnimatedObjects = true;
                crawler.openDoorSpeedMultiplier = 1.5f;
                // A tighter stopping distance so it closes to striking range.
                if (crawler.agent != null) crawler.agent.stoppingDistance = 0.5f;
            }
        }
        private static void StopSearches(EnemyAI enemy)
        {
            // Only fields declared on the runtime type itself are scanned, once per type.
            var type = enemy.GetType();
            if (!SearchFields.TryGetValue(type, out var fields))
            {
                var found = new List<FieldInfo>();
                foreach (var field in AccessTools.GetDeclaredFields(type))
                    if (field.FieldType == typeof(AISearchRoutine)) found.Add(field);
                SearchFields[type] = fields = found.ToArray();
            }
            foreach (var field in fields)
                if (field.GetValue(enemy) is AISearchRoutine routine && routine.inProgress)
                    enemy.StopSearch(routine, false);
        }

        private static void Publish(EnemyAI enemy, BlacksiteSoldierAI soldier, Event action)
        {
            // Null on either side publishes nothing.
            if (enemy == null || soldier == null) return;
            // Applied locally first, so this peer's tables change before clients hear of it.
            ApplyEvent(enemy, soldier, action);
            // Only the authority sends, and only when both network objects are spawned; otherwise
            // the event stays local.
            if (Authority() && soldier.NetworkObject != null && soldier.NetworkObject.IsSpawned
                && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                soldier.SyncVanillaMonsterClientRpc(enemy.NetworkObject, (byte)action);
        }

        // ---- Nutcracker's own gun: raise, aim, fire, reload ------------------

        private static bool GunBusy(NutcrackerEnemyAI gunner) =>
            Aiming(gunner) || Reloading(gunner);

        private static void TickGun(NutcrackerEnemyAI gunner, BlacksiteSoldierAI soldier)
        {
            // A nutcracker out of state 2 stops inspecting and enters it.
            if (gunner.currentBehaviourStateIndex != 2)
            {
                gunner.StopInspection();
                SetState(gunner, 2);
            }
            // Each gunner's clock is created on first use and dropped on Release or cleanup.
            if (!Guns.TryGetValue(gunner, out var clock)) Guns[gunner] = clock = new GunClock();
            // The fire and reload timers below run only when the server is not also a client.
            // There, the native gun code is not run for the shot, so this method fires it.
            var gun = gunner.gun;
            // Fire 1.75 s after aiming, 1.3 s with one shell left, 0.5 s at
            // 1 hp. Timing lives here because the native firing is server
            // code that cannot run on a follower.
            if (!gunner.IsClient && gun != null)
            {
                // The reload completes with 2 shells and clears the reload flag.
                if (Time.time >= clock.ReloadAt)
                {
                    clock.ReloadAt = float.MaxValue;
                    gun.shellsLoaded = 2;
                    Reloading(gunner) = false;
                }
                // When the shot fires, one shell is spent, never below zero, the aim flag clears,
                // and the tick ends.
                if (Time.time >= clock.FireAt)
                {
                    clock.FireAt = float.MaxValue;
                    gunner.FireGunClientRpc();
                    // Apply the shot where no client-side firing runs.
                    BlacksiteNativeShotgun.ApplyDedicated(gunner);
                    gun.shellsLoaded = Mathf.Max(0, gun.shellsLoaded - 1);
                    Aiming(gunner) = false;
                    return;
                }
            }
            var position = soldier.GetThreatLookTransform().position;
            float distance = Vector3.Distance(gunner.transform.position, soldier.transform.position);
            // Aims only between 2 and 24 m, when the gun is idle, the aim clock has passed and the
            // eyes have a clear line.
            if (distance > 24f || distance < 2f || GunBusy(gunner) || Time.time < clock.NextAim
                || !Clear(Eyes(gunner), position)) return;
            // Withheld until the barrel points within 20 degrees of the body.
            var aimedFrom = gun != null ? gun.shotgunRayPoint : null;
            // No gun ray point, or a barrel more than 20° off the soldier's look point, means no
            // aim yet.
            if (aimedFrom == null || Vector3.Angle(aimedFrom.forward, position - aimedFrom.position) > 20f)
                return;
            // The next aim waits 3.1 s.
            clock.NextAim = Time.time + 3.1f; // the fired, reloading and aim states
            // An empty gun reloads instead of firing.
            bool reload = gun != null && gun.shellsLoaded <= 0;
            // The RPC raises the gun on every peer.
            gunner.AimGunServerRpc(gunner.transform.position);
            // On a peer that is also a client, the native gun code takes over from here.
            if (gunner.IsClient) return;
            // The fire delay is 0.5 s at 1 hp or less, 1.3 s with one shell and 1.75 s otherwise.
            // Example: 2 shells at full health aimed at 10 s fires at 11.75 s.
            if (reload)
            {
                Reloading(gunner) = true;
                clock.ReloadAt = Time.time + 1.74f;
            }
            else clock.FireAt = Time.time + (gunner.enemyHP <= 1 ? 0.5f
                : gun.shellsLoaded == 1 ? 1.3f : 1.75f);
        }

        // The flea drops only onto a soldier below it, within its catch radius.
        private static bool UnderFlea(CentipedeAI flea, BlacksiteSoldierAI soldier)
        {
            // The soldier's look point must lie between 0 and 20 m below the flea, within 2.15 m
            // horizontally and with a clear line.
            var delta = soldier.GetThreatLookTransform().position - flea.transform.position;
            return delta.y < 0f && delta.y > -20f
                && Vector3.ProjectOnPlane(delta, Vector3.up).sqrMagnitude
                   < 2.15f * 2.15f
                && Clear(flea.transform.position, soldier.GetThreatLookTransform().position);
        }

        private static bool AnyoneObserves(EnemyAI enemy)
        {
            // Any living soldier, or any controlled living player in the same world, seeing the
            // point 1.6 m up within 30 m and 68° counts.
            foreach (var soldier in Soldiers)
                if (SoldierSees(soldier, enemy, 30f, 68f))
                    return true;
            if (StartOfRound.Instance != null)
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead
                        && BlacksiteWorld.Same(player, enemy)
                        && player.HasLineOfSightToPosition(enemy.transform.position
                                                           + Vector3.up * 1.6f,
                            68f, 30, -1f, -1)) return true;
            return false;
        }

        // Authority evaluates Spring Man's separate caller/body/cooldown facts in
        // the same native order.
        private static bool CoilMayStrike(SpringManAI coil, BlacksiteSoldierAI touched)
        {
            // Refusals are checked in order: not in state 1, on cooldown, hit timer at or above 0,
            // under 0.45 s since the last cooldown, stopping. The first match is the cause.
            int refusal = coil.currentBehaviourStateIndex != 1 ? 1
                : Read<bool>(coil, "setOnCooldown") ? 2
                : Read<float>(coil, "hitPlayerTimer") >= 0f ? 3
                : Time.realtimeSinceStartup - coil.timeAtLastCooldown < 0.45f ? 4
                : CoilStopping(coil) ? 5 : 0;
            if (refusal == 0) return true;
            // Logged at most every 2 s per coil and cause.
            if (BlacksiteDiagnostics.Enabled && BlacksiteDiagnostics.AllowRateLimited(
                    $"monster.coil.refused.{coil.GetInstanceID()}.{refusal}", 2f))
                BlacksiteDiagnostics.Log("Monster",
                    $"coil contact refused: id={coil.GetInstanceID()}, member={touched.MemberIndex}, cause=" +
                    (refusal == 4 ? "post-cooldown"
                     : refusal == 3 ? "hit-timer"
                     : refusal == 2 ? "cooldown"
                     : refusal == 1 ? "state=" + coil.currentBehaviourStateIndex : "frozen") + ".");
            return false;
        }
        private static int NearbyPeople(EnemyAI enemy)
        {
            // Counts soldiers the monster sees within 8 m at any angle, plus controlled living
            // players within 8 m with a clear line from its eyes.
            int near = 0;
            foreach (var soldier in Soldiers)
                if (Living(soldier) && Sees(enemy, soldier, 8f, 180f)) near++;
            if (StartOfRound.Instance != null)
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                    if (player != null && player.isPlayerControlled && !player.isPlayerDead
                        && BlacksiteWorld.Same(player, enemy)
                        && Vector3.Distance(player.transform.position, enemy.transform.position) < 8f
                        && Clear(Eyes(enemy), player.gameplayCamera.transform.position)) near++;
            return near;
        }

        private static void Destination(EnemyAI enemy, Vector3 position)
        {
            enemy.movingTowardsTargetPlayer = false;
            // A stunned monster, or one with no usable agent, keeps its old destination.
            if (enemy.agent == null || !enemy.agent.enabled || !enemy.agent.isOnNavMesh
            || enemy.stunNormalizedTimer >= 0f) return;
            using var scope = new MoonContractTimingScope("Blacksite.Monsters.Destination");
            // A target off the mesh is snapped to it, or the old destination stays.
            if (!NavMesh.SamplePosition(position, out var snapped, 1.5f, enemy.agent.areaMask)
                || Mathf.Abs(snapped.position.y - position.y) > 1.5f) return;
            // Destinations off the mesh by more than 1.5 m, or 1.5 m in height, are dropped.
            enemy.moveTowardsDestination = true;
            using var pathSolve = new MoonContractTimingScope("Blacksite.Monsters.PathSolve");
            enemy.SetDestinationToPosition(snapped.position, true);
        }
        private static void TickPursuit(EnemyAI enemy, Pursuit state, float delta)
        {
            // A stunned monster is not steered. The barber is left to BarberBeat.
            if (enemy.stunNormalizedTimer >= 0f || enemy is ClaySurgeonAI) return;
            var target = state.LastSeen;
            if (enemy is FlowermanAI bracken)
            {
                // The bracken's behaviour depends on whether anyone watches him.
                bool observed = AnyoneObserves(enemy);
                if (bracken.currentBehaviourStateIndex == 2)
                {
                    // Example: a meter of 8 drains by 0.2 per scan and runs out after 40 scans,
                    // about 8 s, when the bracken returns to state 1 with Interest reset.
                    bracken.angerMeter -= delta;
                    if (bracken.angerMeter <= 0f) { SetState(bracken, 1); state.Interest = 0f; }
                }
                else if (observed)
                {
                    // Example: watched for 11 scans gives Interest 2.2, past 2, so he is enraged
                    // with a meter of 8.
                    state.Interest += delta;
                    SetState(bracken, 1);
                    if (state.Interest > 2f) { bracken.angerMeter = 8f; SetState(bracken, 2); }
                }
                else
                {
                    // Unwatched, Interest drains and he returns to state 0.
                    state.Interest = Mathf.Max(0f, state.Interest - delta);
                    SetState(bracken, 0);
                }
                // Unless enraged, he sneaks up from behind the soldier.
                if (bracken.currentBehaviourStateIndex != 2)
                {
                    // Watched, he backs 6 m away from the soldier's last position; unwatched, he
                    // aims 2 m behind the soldier.
                    if (observed)
                    // When watched he steps back from the witnesses.
                    target = bracken.transform.position
                           + (bracken.transform.position - state.LastSeen).normalized * 6f;
                    else target -= state.Soldier.transform.forward * 2f;
                }
            }
            if (enemy is ButlerEnemyAI butler)
            {
                // An unarmed butler with more than one person near him lets go.
                bool armed = Read<float>(butler, "berserkModeTimer") > 0f;
                int friends = NearbyPeople(enemy);
                // Company makes an unarmed butler let go.
                if (friends > 1 && !armed) { Release(enemy); return; }
                // Interest grows only while exactly one person is near. Example: 40 such scans
                // reach 8 and turn him hostile.
                state.Interest = friends == 1 ? state.Interest + delta : 0f;
                if (armed || state.Interest >= 8f) SetState(enemy, 2);
                // An unarmed butler close to his target stands still.
                if (enemy.currentBehaviourStateIndex != 2
                 && Vector3.Distance(target, enemy.transform.position) < 4f)
                    target = enemy.transform.position;
            }
            // A flea on the ceiling or mid-animation is not steered.
            if (enemy is CentipedeAI centipede && (centipede.clingingToCeiling || centipede.inSpecialAnimation)) return;
            if (enemy is SpringManAI coil)
            {
                // Once the native cooldown is over, resume the chase.
                if (coil.currentBehaviourStateIndex == 0
                    && coil.onCooldownPhase <= 0f && !Read<bool>(coil, "setOnCooldown"))
                {
                    // A coil back in state 0 after its cooldown stops its searches and resumes the
                    // chase in state 1.
                    StopSearches(coil);
                    SetState(coil, 1);
                    if (BlacksiteDiagnostics.Enabled)
                        BlacksiteDiagnostics.Log("Monster", $"coil resumed after native cooldown: " +
                                                            $"id={coil.GetInstanceID()}, member={state.Soldier.MemberIndex}.");
                }
                // The coil is steered only in state 1 and not while stopping.
                if (coil.currentBehaviourStateIndex != 1 || CoilStopping(coil)) return;
            }
            // The nutcracker's movement comes from TickGun and AfterUpdate, not from Destination.
            if (enemy is NutcrackerEnemyAI shogun) { TickGun(shogun, state.Soldier); return; }
            if (enemy is CrawlerAI)
            {
                if (enemy.inSpecialAnimation) return;
                // A crawler not in a special animation is kept in its hunting state 1.
                SetState(enemy, 1);
            }
            // Paths to the last seen position or to the bracken's and butler's adjusted target.
            Destination(enemy, target);
        }

        // Called by AfterUpdate hook to pin these brains' speeds to our decisions.
        internal static void AfterUpdate(EnemyAI enemy)
        {
            // Only monsters whose strategy is owned here are pinned; this runs on every peer.
            if (!OwnsStrategy(enemy)) return;
            // A captor is held still on every peer.
            if (Captures.ContainsKey(enemy))
            {
                // A held monster neither walks nor paths; the embrace is the
                // whole state, on every client.
                if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh)
                    enemy.agent.speed = 0f;
                return;
            }
            if (!Pursuits.TryGetValue(enemy, out var state)) return;
            // Keeps the native brain from steering toward its player after its own update.
            enemy.movingTowardsTargetPlayer = false;
            if (enemy is FlowermanAI bracken)
            {
                // The bracken's animation bools, anger voice and speed follow state 2.
                bool enraged = enemy.currentBehaviourStateIndex == 2;
                bracken.creatureAnimator?.SetBool("anger", enraged);
                bracken.creatureAnimator?.SetBool("sneak", !enraged);
                if (enraged && !bracken.isInAngerMode) bracken.creatureAngerVoice?.Play();
                else if (!enraged && bracken.isInAngerMode) bracken.creatureAngerVoice?.Stop();
                bracken.isInAngerMode = enraged;
                BrackenAnimation.Invoke(bracken, new object[] { enraged ? 3f : 1f });
                // Speed is 0 when stunned, 12 when enraged and 6 when sneaking.
                if (bracken.agent != null) bracken.agent.speed = enemy.stunNormalizedTimer >= 0f ? 0f
                    : enraged ? 12f : 6f;
            }
            if (enemy is NutcrackerEnemyAI gunner)
            {
                // The nutcracker faces and remembers the soldier's look point and aims down within
                // 2 m.
                var position = state.Soldier.GetThreatLookTransform().position;
                SeenPosition(gunner) = position;
                FaceNutcracker(gunner, position);
                gunner.creatureAnimator?.SetInteger("State", 2);
                gunner.creatureAnimator?.SetBool("Aiming", Aiming(gunner));
                gunner.creatureAnimator?.SetBool("AimDown", Vector3.Distance(position, gunner.transform.position) < 2f);
            }
            // Speeds below are authority-only and need an enabled agent.
            if (!Authority() || enemy.agent == null || !enemy.agent.enabled) return;
            // A stunned monster stops.
            if (enemy.stunNormalizedTimer >= 0f) { enemy.agent.speed = 0f; return; }
            if (enemy is SandSpiderAI spider)
            {
                spider.lookingForWallPosition = false;
                spider.overrideSpiderLookRotation = false;
                Write(spider, "watchFromDistance", false);
                // Speed is 0.7 for 0.5 s after a hit; otherwise 4.25 on a wall, or by hp: 5.04 at
                // 1 or less, 4.58 at 2, and 4.4 otherwise.
                enemy.agent.speed = Read<float>(spider, "timeSinceHittingPlayer") < 0.5f ? 0.7f
                    : spider.onWall ? 4.25f : spider.enemyHP <= 1 ? 5.04f : spider.enemyHP == 2 ? 4.58f : 4.4f;
                spider.spiderSpeed = Read<float>(spider, "timeSinceHittingPlayer") < 0.5f ? 0.4f : enemy.agent.speed;
            }
            else if (enemy is ForestGiantAI giant)
            {
                // Example: a giant at 5 gains 1.3 per second and caps at 7 after about 1.5 s.
                enemy.agent.speed = Mathf.Min(enemy.agent.speed + Time.deltaTime * 1.3f, 7f);
                giant.lookTarget.position = state.LastSeen;
                Write(giant, "lookingAtTarget", true);
            }
            else if (enemy is ButlerEnemyAI butler && enemy.currentBehaviourStateIndex == 2)
                enemy.agent.speed = Read<float>(butler, "timeSinceChangingItem") < 1.7f ? 0f : 8f;
            // The gun state stands still while busy and walks closer beyond 12 m.
            else if (enemy is NutcrackerEnemyAI shogun && enemy.agent.isOnNavMesh)
            {
                // The gunner stands while its gun is busy. Otherwise it walks at 2.5 toward the
                // soldier when farther than 12 m, and drops its path when closer.
                bool busy = GunBusy(shogun);
                enemy.agent.speed = busy ? 0f : 2.5f;
                if (!busy && Vector3.Distance(enemy.transform.position,
                        state.Soldier.GetThreatLookTransform().position) > 12f)
                    enemy.SetDestinationToPosition(state.Soldier.transform.position);
                else if (enemy.agent.hasPath) enemy.agent.ResetPath();
            }
            // A coil that is neither stopping nor on cooldown is re-aimed at the last seen
            // position each update.
            if (enemy is SpringManAI coil && !CoilStopping(coil) && !Read<bool>(coil, "setOnCooldown"))
            {
                Destination(enemy, state.LastSeen);
                return;
            }
            // A grounded flea not in a special animation is steered to the last seen position.
            if (enemy is CentipedeAI cling && !cling.clingingToCeiling && !cling.inSpecialAnimation)
                Destination(enemy, state.LastSeen);
        }

        // On each beat the barber steps toward his pursued soldier.
        internal static void BarberBeat(ClaySurgeonAI barber)
        {
            // Authority only, for a leased, unstunned barber.
            if (!Authority() || !OwnsStrategy(barber) || barber.stunNormalizedTimer > 0f
                || !Pursuits.TryGetValue(barber, out var state)) return;
            // The beat centres on the ground below the soldier.
            var center = state.LastSeen;
            // Snaps the centre to the floor within 7 m below a point 0.5 m above the last seen
            // position.
            if (Physics.Raycast(center + Vector3.up * 0.5f, Vector3.down, out var floor, 7f,
                    WorldMask, QueryTriggerInteraction.Ignore))
                center = floor.point;
            // A random horizontal direction; the Ray normalises it.
            var direction = UnityEngine.Random.onUnitSphere;
            direction.y = 0f;
            var ray = new Ray(center, direction);
            // The ray is as long as the barber's distance to the centre, so the step lands on a
            // circle of that radius around the soldier, cut short where a wall blocks it.
            float distance = Vector3.Distance(barber.transform.position, center);
            var path = Physics.Raycast(ray, out var hit, distance, WorldMask, QueryTriggerInteraction.Ignore)
                ? hit.point : ray.GetPoint(distance);
            Destination(barber, path);
        }

        internal static List<BlacksiteSoldierAI> LivingSoldiers()
        {
            // Returns the shared list, which the next CollectSoldiers call refills.
            CollectSoldiers();
            return Soldiers;
        }

        internal static EnemyAI SoldierReaction(BlacksiteSoldierAI soldier, out bool watch)
        {
            watch = false;
            var spawned = RoundManager.Instance?.SpawnedEnemies;
            // Nothing to react to without spawned monsters, or for a dead or vision-blocked
            // soldier.
            if (spawned == null || !Living(soldier) || soldier.MonsterVisionBlocked) return null;
            var role = soldier.UsesBaton ? BlacksiteEngagementRole.Melee
                                         : BlacksiteEngagementRole.Rifle;
            foreach (var enemy in spawned)
            {
                // Cranking jesters and blobs are skipped.
                if (!Active(enemy) || !SameWorld(enemy, soldier) || IsCrankingJester(enemy)
                    || enemy is BlobAI) continue;
                // A butler counts only once he hunts.
                if (enemy is ButlerEnemyAI butler && butler.currentBehaviourStateIndex != 2) continue;
                if (!BlacksiteThreatAdapterRegistry.DescribeClass(enemy, soldier,
                        out var threat, out var state)) continue;

                // A monster pursuing this soldier is always weighed.
                bool owned = AcquiredBy(enemy, soldier);
                // A monster not pursuing this soldier is skipped when its threat is known, not a
                // watch reaction, and the soldier's weapon stops it.
                if (!owned && !threat.ReactionIsWatch
                    && threat.IsKnown && BlacksiteThreatResponsePolicy.WeaponStops(in threat, role))
                    continue;
                // Sight uses the threat's own reaction range and cone.
                bool sees = SoldierSees(soldier, enemy, threat.ReactionRange,
                    threat.ReactionConeDegrees);
                bool elected = ElectedWatcher(enemy, soldier);
                // Being the elected watcher counts as seeing the monster, and warning fire is open
                // only when the soldier actually sees it.
                var facts = new BlacksiteSquadContext(false, false, elected, sees || elected, false,
                    sees && BlacksiteThreatAdapterRegistry.WarningFireOpen(enemy, soldier));
                // A pursuer uses the acquired decision, while others use the general one.
                var reaction = owned
                    ? BlacksiteThreatResponsePolicy.DecideAcquired(in threat, state, role,
                        BlacksiteThreatProximity.None, in facts, out _)
                    : BlacksiteThreatResponsePolicy.Decide(in threat, state, role,
                        BlacksiteThreatProximity.None, in facts);
                // The first monster in spawn order that yields Watch or Evade is returned, with
                // watch set for Watch.
                if (reaction.Intent == BlacksiteThreatIntent.Watch) { watch = true; return enemy; }
                if (reaction.Intent == BlacksiteThreatIntent.Evade) return enemy;
            }
            return null;
        }

        // Single leaf for Jester's pre-pop phases and popped-box identity.
        private static bool IsCrankingJester(EnemyAI enemy) =>
            enemy is JesterAI && enemy.currentBehaviourStateIndex < 2
            && !BlacksiteMonsterCapabilities.JesterPopped(enemy);
        // Soldiers keep a cranking or popped jester from giving up, and a
        // soldier seen within 40 m counts down an idle jester's crank.
        internal static void JesterInterval(JesterAI jester)
        {
            // Authority only, for an active jester.
            if (!Authority() || !Active(jester)) return;
            int phase = jester.currentBehaviourStateIndex;
            // In states 1 and 2, any living soldier in the jester's world holds its
            // noPlayersToChaseTimer at 5.
            if (phase == 1 || phase == 2) // cranking / popped
            {
                CollectSoldiers();
                foreach (var soldier in Soldiers)
                    if (SameWorld(jester, soldier)) { Write(jester, "noPlayersToChaseTimer", 5f); break; }
                return;
            }
            // An idle jester counts down only without a target and while not stunned.
            if (phase != 0 || jester.targetPlayer != null || jester.stunNormalizedTimer > 0f) return;
            CollectSoldiers();
            bool observed = false;
            foreach (var soldier in Soldiers)
                if (Sees(jester, soldier, 40f, 70f)) { observed = true; break; }
            if (!observed) return;
            // Each interval in which a soldier is seen within 40 m and 70° subtracts the AI
            // interval from the crank timer.
            jester.beginCrankingTimer -= jester.AIIntervalTime;
            if (jester.beginCrankingTimer > 0f) return;
            // Uses the networked state switch once the timer reaches zero.
            jester.SwitchToBehaviourState(1);
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Monster", $"jester cranking: id={jester.GetInstanceID()}, trigger=soldier, detect=40m/70deg.");
        }
        // Drops this monster's lease if it holds one.
        internal static bool ReleaseLease(EnemyAI enemy)
        {
            // Returns false when there is no lease to drop.
            if (enemy is null || !Pursuits.ContainsKey(enemy)) return false;
            Release(enemy);
            return true;
        }
        // Keeps the monster from striking again for five seconds.
        internal static void RearmContact(EnemyAI enemy)
        {
            // Overwrites any shorter or longer rearm with 5 s from now.
            if (enemy != null) NextHit[enemy] = Time.time + 5f;
        }
        internal static void CollectPredatorHeld(List<BlacksiteSoldierAI> buffer)
        {
            // Clears the buffer first; held soldiers are collected whether or not they are alive.
            buffer.Clear();
            foreach (var soldier in Participants)
                if (soldier != null && soldier.PredatorHeld) buffer.Add(soldier);
        }
    }
}
