/*
 * Maps each enemy instance to a capability row and answers questions about it: support level,
 * weapon reach, body profile and jester state. Rows are keyed by exact type in Listed, and lookups
 * walk the runtime type's base chain and cache the result, hits and misses alike, in Resolved.
 * Most queries check per-instance conditions first, such as kiwi avoidance, Butler state, a
 * ceiling-clinging flea or stun immunity, before falling back to the row. RegisterPredator can add
 * rows at runtime and clears the cache when it does. PoppedJesters latches jesters that have
 * popped until Reset.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// The authoritative blacksite capability table: the single source of truth for
/// what the integration treats as a native visible threat.
///
/// A monster driven as an explicit adapter is no evidence of a native visible
/// threat; only a row declared as such counts.
/// </summary>
internal static class BlacksiteMonsterCapabilities
{
    /// <summary>Threat types the top-level state machine needs knowledge of.</summary>
    internal const ThreatType SoldierThreatType = (ThreatType)7;

    /// <summary>
    /// Set by the first LogTableOnce call and never cleared, not even by Reset, so the table is
    /// logged at most once per load of this class.
    /// </summary>
    private static bool _logged;

    /// <summary>First jester state that charges. Before that the jester stands
    /// still and cannot swing, so an intact or cranking jester is an inert prop;
    /// only the popped-out form is a hazard.</summary>
    internal const int JesterPoppedState = 2;

    /// <summary>
    /// Indexes Rows by their exact Type. Dictionary.Add throws on a duplicate key, so two rows with
    /// the same Type would make this class's static initialisation fail.
    /// </summary>
    private static Dictionary<System.Type, BlacksiteMonsterCapability> BuildListed()
    {
        var listed = new Dictionary<System.Type, BlacksiteMonsterCapability>();
        foreach (BlacksiteMonsterCapability row in Rows)
        {
            listed.Add(row.Type, row);
        }
        return listed;
    }

    /// <summary>
    /// Adds a runtime row for an EnemyAI subclass so it is treated as a predator-capture threat,
    /// with Unsupported support. Returns whether the type ends up with the PredatorCapture attack
    /// window. It does not overwrite an existing row.
    /// </summary>
    internal static bool RegisterPredator(System.Type type, string displayName)
    {
        // IsSubclassOf is false for EnemyAI itself, so the base type and abstract types are
        // refused along with null.
        if (type == null || type.IsAbstract || !type.IsSubclassOf(typeof(EnemyAI)))
        {
            return false;
        }
        // The match is on the exact type only. A type already in the table, built in or registered
        // earlier, keeps its row, and the result just reports whether that row already has the
        // predator-capture window.
        if (Listed.TryGetValue(type, out BlacksiteMonsterCapability existing))
        {
            return existing.AttackWindow == BlacksiteAttackWindow.PredatorCapture;
        }
        // A null or empty displayName falls back to the type's short name.
        var row = new BlacksiteMonsterCapability
        {
            Type = type,
            DisplayName = string.IsNullOrEmpty(displayName) ? type.Name : displayName,
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            AttackWindow = BlacksiteAttackWindow.PredatorCapture
        };
        Listed.Add(type, row);
        // Cached resolutions may be stale now. A subclass of the new type may have cached a base
        // row or Default, so the whole cache is dropped and rebuilt lazily by For.
        Resolved.Clear();
        LogRow(row);
        return true;
    }

    /// <summary>
    /// Resolves a row for an enemy by its runtime type. The most derived listed type in its chain
    /// wins, and the search stops before EnemyAI. Null gives Default and is not cached.
    /// </summary>
    internal static BlacksiteMonsterCapability For(EnemyAI enemy)
    {
        if (enemy is null)
        {
            return Default;
        }
        System.Type type = enemy.GetType();
        if (Resolved.TryGetValue(type, out BlacksiteMonsterCapability row))
        {
            return row;
        }
        // Example: for a type deriving from SandSpiderAI with no row of its own, the first step
        // misses, the next finds SandSpiderAI, and the Bunker Spider row is returned. A listed
        // subclass always beats a listed base, whatever their order in Rows.
        for (System.Type current = type; current != null && current != typeof(EnemyAI); current = current.BaseType)
        {
            if (Listed.TryGetValue(current, out row))
            {
                break;
            }
        }
        // If the walk finds nothing, the last failed TryGetValue has left row null, so Default is
        // stored. Unlisted types are cached as misses too, and later calls skip the walk.
        return Resolved[type] = row ?? Default;
    }

    /// <summary>
    /// Like For, but rows marked MotorExactType only apply to their own type. A subclass that
    /// inherits such a row through the base walk gets Default here.
    /// </summary>
    internal static BlacksiteMonsterCapability MotorFor(EnemyAI enemy)
    {
        BlacksiteMonsterCapability row = For(enemy);
        // Example: a subclass of NutcrackerEnemyAI resolves to the Nutcracker row in For. That row
        // is exact-type and the runtime type differs, so this returns Default and its Unsupported
        // level.
        if (row.MotorExactType && enemy.GetType() != row.Type)
        {
            return Default;
        }
        return row;
    }

    /// <summary>
    /// Checks in priority order. A kiwi-avoided enemy always reports AvoidUnlessHostile, even if
    /// its row says otherwise. A verified native visible threat comes next, then the motor row's
    /// own level.
    /// </summary>
    internal static BlacksiteMonsterSupportLevel GetSupportLevel(EnemyAI enemy)
    {
        if (BlacksiteKiwiThreatState.IsAvoided(enemy))
        {
            return BlacksiteMonsterSupportLevel.AvoidUnlessHostile;
        }
        if (IsVerifiedVisibleThreatConsumer(enemy))
        {
            return BlacksiteMonsterSupportLevel.NativeVisibleThreat;
        }
        BlacksiteMonsterSupportLevel support = MotorFor(enemy).Support;
        // An Unsupported motor row is promoted to ExplicitStateAdapter when the inherited row
        // leases a motor. Example: a Nutcracker subclass gets Default from MotorFor, but its For
        // row has LeasedMotor, so it becomes an adapter.
        if (support != BlacksiteMonsterSupportLevel.Unsupported || !For(enemy).LeasedMotor)
        {
            return support;
        }
        return BlacksiteMonsterSupportLevel.ExplicitStateAdapter;
    }

    /// <summary>
    /// Contact hazards and avoided enemies are not counted as supported even though they have a
    /// defined level. Every other level except Unsupported passes.
    /// </summary>
    internal static bool IsSupported(EnemyAI enemy)
    {
        BlacksiteMonsterSupportLevel support = GetSupportLevel(enemy);
        return support != BlacksiteMonsterSupportLevel.Unsupported
            && support != BlacksiteMonsterSupportLevel.ContactHazard
            && support != BlacksiteMonsterSupportLevel.AvoidUnlessHostile;
    }

    /// <summary>
    /// NoInlining stops the JIT from inlining this method into its callers, so it always stays a
    /// separate call. Exact-type rules apply, so only rows that pass MotorFor can qualify.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsVerifiedVisibleThreatConsumer(EnemyAI enemy)
    {
        return enemy != null && MotorFor(enemy).Support == BlacksiteMonsterSupportLevel.NativeVisibleThreat;
    }

    /// <summary>
    /// Returns which weapons can hit the enemy. A null enemy is reported as hittable by Any.
    /// </summary>
    internal static BlacksiteWeaponReach HittableBy(EnemyAI enemy)
    {
        if (enemy is null)
        {
            return BlacksiteWeaponReach.Any;
        }
        // The && binds tighter than the ||. A Butler is unhittable in every behaviour state except
        // 2, and any kiwi-avoided enemy is unhittable whatever its row says.
        if (enemy is ButlerEnemyAI && enemy.currentBehaviourStateIndex != 2 || BlacksiteKiwiThreatState.IsAvoided(enemy))
        {
            return BlacksiteWeaponReach.None;
        }
        BlacksiteWeaponReach reach = For(enemy).HittableBy;
        if (enemy.enemyType != null && !enemy.enemyType.canBeStunned)
        {
            // Clears only the Baton bit. For Any (Baton|Rifle) this leaves Rifle. A row with None
            // stays None.
            return reach & ~BlacksiteWeaponReach.Baton;
        }
        return reach;
    }

    /// <summary>
    /// The per-instance checks come before the row: a flea clinging to the ceiling reads as Ceiling
    /// even when it is kiwi-avoided, and avoided enemies read as Hazard.
    /// </summary>
    internal static BlacksiteBodyProfile ProfileOf(EnemyAI enemy)
    {
        if (enemy is CentipedeAI flea && flea.clingingToCeiling)
        {
            return BlacksiteBodyProfile.Ceiling;
        }
        if (BlacksiteKiwiThreatState.IsAvoided(enemy))
        {
            return BlacksiteBodyProfile.Hazard;
        }
        return For(enemy).Profile;
    }

    /// <summary>
    /// Reports whether a jester has reached its popped state, and keeps reporting it afterwards.
    /// Once an instance has been seen at JesterPoppedState or above, it stays popped until Reset,
    /// even if its state index drops back.
    /// </summary>
    internal static bool JesterPopped(EnemyAI enemy)
    {
        JesterAI jester = enemy as JesterAI;
        if (jester == null)
        {
            return false;
        }
        // Logging and pruning happen only on the first observation of a pop, not on every call
        // while the jester stays popped.
        if (jester.currentBehaviourStateIndex >= JesterPoppedState && !PoppedJesters.Contains(jester))
        {
            // These are Unity objects (GetInstanceID is used), so destroyed jesters compare equal
            // to null. Pruning them here stops the set from growing across spawned and despawned
            // jesters.
            PoppedJesters.RemoveWhere(popped => popped == null);
            PoppedJesters.Add(jester);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("JesterThreat", string.Format("jester={0}, latch=popped, state={1}", jester.GetInstanceID(), jester.currentBehaviourStateIndex));
            }
        }
        // Also true for a jester whose current state is below the popped state but was latched on
        // an earlier call.
        return PoppedJesters.Contains(jester);
    }

    /// <summary>
    /// Clears only the jester latch. Resolved, rows added by RegisterPredator and the logged flag
    /// all survive a reset.
    /// </summary>
    internal static void Reset()
    {
        PoppedJesters.Clear();
    }

    /// <summary>
    /// Logs the built-in Rows and then Default. Registered predator rows are not in Rows; they are
    /// logged once by RegisterPredator when they are added.
    /// </summary>
    internal static void LogTableOnce()
    {
        if (_logged)
        {
            return;
        }
        _logged = true;
        foreach (BlacksiteMonsterCapability row in Rows)
        {
            LogRow(row);
        }
        LogRow(Default);
    }

    /// <summary>
    /// Writes one debug line describing every field of a row.
    /// </summary>
    private static void LogRow(BlacksiteMonsterCapability row)
    {
        // With the null-conditional call, the argument is not evaluated when no logger is set, so
        // none of the formatting runs. The {2:0} and {3:0} formats round range and cone to whole
        // numbers, so 22 and 68 print as 22m/68deg, while the radius keeps one decimal, as in
        // 2.5m.
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
            string.Format("[MoonContracts.Blacksite] Monster capability {0}/{1}: {2}", row.DisplayName, row.RuntimeTypeName, row.Support)
            + string.Format("{0}; profile={1}, hittableBy={2}, ", row.MotorExactType ? " (exact type)" : "", row.Profile, row.HittableBy)
            + string.Format("attack={0}, gaze={1}, reaction={2:0}m/{3:0}deg, ", row.AttackWindow, row.Gaze, row.ReactionRange, row.ReactionConeDegrees)
            + string.Format("engagementRefused={0}, escortObjective={1}, leased={2}, ", row.EngagementRefused, row.EscortObjective, row.LeasedMotor)
            + string.Format("squadHunter={0}, attaches={1}, lethalWhenMoving={2}, ", row.SquadHunter, row.Attaches, row.LethalOnContactWhenMoving)
            + string.Format("footprint={0}/{1:0.0}m.", row.Footprint, row.FootprintRadius));
    }

    /// <summary>
    /// Fallback row for null enemies, unlisted types and exact-type rows reached by a subclass. Its
    /// Unsupported level is what unlisted enemies report unless a leased-motor row promotes them.
    /// </summary>
    internal static readonly BlacksiteMonsterCapability Default = new BlacksiteMonsterCapability
    {
        Type = typeof(EnemyAI),
        DisplayName = "Unknown",
        Support = BlacksiteMonsterSupportLevel.Unsupported
    };

    /// <summary>Verified rows, in no particular order.</summary>
    internal static readonly BlacksiteMonsterCapability[] Rows =
    {
        new BlacksiteMonsterCapability
        {
            // MotorExactType here means a BaboonBirdAI subclass still resolves to this row through
            // For but gets Default from MotorFor, so it never counts as a verified native visible
            // threat.
            Type = typeof(BaboonBirdAI),
            DisplayName = "Baboon Hawk",
            MotorExactType = true,
            Support = BlacksiteMonsterSupportLevel.NativeVisibleThreat,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(RadMechAI),
            DisplayName = "Old Bird",
            MotorExactType = true,
            Support = BlacksiteMonsterSupportLevel.NativeVisibleThreat,
            Profile = BlacksiteBodyProfile.Giant,
            AttackWindow = BlacksiteAttackWindow.AnimationEvent,
            EngagementRefused = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(BushWolfEnemy),
            DisplayName = "Bush Wolf",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(GiantKiwiAI),
            DisplayName = "Giant Sapsucker",
            Support = BlacksiteMonsterSupportLevel.NativeVisibleThreat,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(MouthDogAI),
            DisplayName = "Eyeless Dog",
            MotorExactType = true,
            Support = BlacksiteMonsterSupportLevel.NativeEnemyCollision,
            AttackWindow = BlacksiteAttackWindow.NativeHook,
            LeasedMotor = true,
            Attaches = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(BlobAI),
            DisplayName = "Hygrodere",
            Support = BlacksiteMonsterSupportLevel.ContactHazard,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeHook,
            Footprint = BlacksiteHazardFootprintKind.Slime
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(CrawlerAI),
            DisplayName = "Thumper",
            MotorExactType = true,
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            Profile = BlacksiteBodyProfile.GroundCrawler,
            LeasedMotor = true,
            SquadHunter = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(SandSpiderAI),
            DisplayName = "Bunker Spider",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            Profile = BlacksiteBodyProfile.GroundCrawler,
            LeasedMotor = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(NutcrackerEnemyAI),
            DisplayName = "Nutcracker",
            MotorExactType = true,
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            AttackWindow = BlacksiteAttackWindow.NativeState,
            LeasedMotor = true,
            SquadHunter = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(FlowermanAI),
            DisplayName = "Bracken",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            LeasedMotor = true,
            Attaches = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(MaskedPlayerEnemy),
            DisplayName = "Masked",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            LeasedMotor = true,
            Attaches = true
        },
        new BlacksiteMonsterCapability
        {
            // The gaze uses its 22m/68 degree presentation. Standing inside the
            // displayed coil is lethal when it is moving.
            Type = typeof(SpringManAI),
            DisplayName = "Coil-Head",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            HittableBy = BlacksiteWeaponReach.None,
            Gaze = true,
            ReactionRange = 22f,
            ReactionConeDegrees = 68f,
            LeasedMotor = true,
            LethalOnContactWhenMoving = true,
            Footprint = BlacksiteHazardFootprintKind.Coil,
            FootprintRadius = 2.5f
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(CentipedeAI),
            DisplayName = "Snare Flea",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            Profile = BlacksiteBodyProfile.GroundCrawler,
            LeasedMotor = true,
            Attaches = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(ButlerEnemyAI),
            DisplayName = "Butler",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            LeasedMotor = true
        },
        new BlacksiteMonsterCapability
        {
            // Its attack is its own contact footprint; there is nothing to strike.
            Type = typeof(ClaySurgeonAI),
            DisplayName = "Barber",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeHook,
            LeasedMotor = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(ForestGiantAI),
            DisplayName = "Forest Keeper",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            Profile = BlacksiteBodyProfile.Giant,
            LeasedMotor = true,
            Attaches = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(ButlerBeesEnemyAI),
            DisplayName = "Butler Bees",
            Support = BlacksiteMonsterSupportLevel.ContactHazard,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(RedLocustBees),
            DisplayName = "Red Bees",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState,
            Footprint = BlacksiteHazardFootprintKind.Hive,
            FootprintRadius = 3f
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(DocileLocustBeesAI),
            DisplayName = "Docile Bees",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(DoublewingAI),
            DisplayName = "Manticoil",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            Profile = BlacksiteBodyProfile.Hazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(PufferAI),
            DisplayName = "Spore Lizard",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            // Only the popped-out state charges; the cranking/intact box must
            // never resolve as a hazard before it starts running.
            Type = typeof(JesterAI),
            DisplayName = "Jester",
            Support = BlacksiteMonsterSupportLevel.ContactHazard,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState,
            LeasedMotor = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(DressGirlAI),
            DisplayName = "Ghost Girl",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(CadaverGrowthAI),
            DisplayName = "Cadaver Growth",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            HittableBy = BlacksiteWeaponReach.None,
            AttackWindow = BlacksiteAttackWindow.NativeState
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(CadaverBloomAI),
            DisplayName = "Cadaver Bloom",
            Support = BlacksiteMonsterSupportLevel.ExplicitStateAdapter,
            LeasedMotor = true
        },
        new BlacksiteMonsterCapability
        {
            Type = typeof(TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI),
            DisplayName = "Witness",
            Support = BlacksiteMonsterSupportLevel.Unsupported,
            AttackWindow = BlacksiteAttackWindow.NativeState,
            EscortObjective = true
        }
    };

    /// <summary>
    /// Static field initialisers run in textual order, so this must stay below Rows. If it were
    /// moved above, BuildListed would iterate a null array during type initialisation.
    /// </summary>
    private static readonly Dictionary<System.Type, BlacksiteMonsterCapability> Listed = BuildListed();

    /// <summary>
    /// Cache from runtime type to resolved row, including Default for misses. Only RegisterPredator
    /// clears it.
    /// </summary>
    private static readonly Dictionary<System.Type, BlacksiteMonsterCapability> Resolved = new Dictionary<System.Type, BlacksiteMonsterCapability>();

    /// <summary>
    /// Jester instances latched as popped by JesterPopped. Destroyed entries are pruned when a new
    /// jester is latched, and the whole set is emptied by Reset.
    /// </summary>
    private static readonly HashSet<JesterAI> PoppedJesters = new HashSet<JesterAI>();
}
