/*
 * Tracks one side objective run by an interior objective controller and reports it as a
 * SideObjectiveSnapshot. The controller is found by a throttled search with a fixed number of
 * tries, and the host reads its progress on each poll. Two hooks, one for step increases and one
 * for case openings, record which player acted: either the RPC sender or the local player if they
 * are interacting with the objective. ReconcileCredits then publishes anything the hooks did not.
 * Both paths draw from the shared Credits ledger, so each step, completion and claim is gated by
 * its TryTake calls. Sight targets and pin subjects come from the same objective prop collection,
 * and ResetRunState clears the per-round state.
 */
using Unity.Netcode;
using UnityEngine;
using TelviVia.Core.Compatibility;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Side-objective source for Wesley's Interior Tools: finds the round's objective controller, reads its
/// progress on the host and attributes steps, completion and reward pickup to players.
/// </summary>
internal static class SideObjectiveWesleyInteriorSource
{
    /// <summary>
    /// Source tag passed to every progression event this class publishes.
    /// </summary>
    private const string CreditSource = "wesley";
    /// <summary>
    /// Fixed-size buffer that ReadEntryNames fills; the count it returns, not the array length,
    /// tells the scope lookup how many slots are valid.
    /// </summary>
    private static readonly string[] EntryNames = new string[8];
    /// <summary>
    /// With 8 tries spaced 2 s apart, a round with no controller stops searching about 14 s after
    /// the first try (tries at t, t+2, …, t+14).
    /// </summary>
    private const int MaxControllerSearches = 8;
    private const float ControllerSearchIntervalSeconds = 2f;
    /// <summary>
    /// Up to 6 reward searches, 1 s apart, once the reward spawn point exists.
    /// </summary>
    private const int MaxRewardSearches = 6;
    private const float RewardSearchIntervalSeconds = 1f;
    /// <summary>
    /// Compared as a square: 4 m becomes 16 against sqrMagnitude.
    /// </summary>
    private const float RewardSearchRadiusMeters = 4f;

    /// <summary>
    /// Cached controller. Once it is destroyed, Unity's null check fails here and _controllerFound
    /// stops any new search, so EnsureController returns null for the rest of the round.
    /// </summary>
    private static NetworkBehaviour _controller;
    private static bool _controllerFound;
    private static int _controllerSearches;
    private static float _nextControllerSearchAt;
    /// <summary>
    /// Entry name that _scope was last resolved for; it lets ResolveScope skip reading the entry
    /// names again.
    /// </summary>
    private static string _scopeEntry;

    // Sticky for the round once the case trigger has been seen enabled.
    private static bool _triggerSeenEnabled;
    /// <summary>
    /// First reward item located; it is kept for the round and never searched for again once found.
    /// </summary>
    private static GrabbableObject _reward;
    private static bool _rewardFound;
    private static bool _rewardTaken;
    private static int _rewardSearches;
    private static float _nextRewardSearchAt;
    /// <summary>
    /// Cache keys for the last sight-target build: controller, entry, and the prop count in
    /// _targetsPropCount.
    /// </summary>
    private static NetworkBehaviour _targetsController;
    private static string _targetsEntry;

    /// <summary>
    /// Clears the per-round state between rounds, including the credit ledger and both actor IDs.
    /// SpawnerFieldCache and ItemScratch are left as they are.
    /// </summary>
    internal static void ResetRunState()
    {
        _controller = null;
        _controllerFound = false;
        _controllerSearches = 0;
        _nextControllerSearchAt = 0f;
        System.Array.Clear(EntryNames, 0, EntryNames.Length);
        _scopeEntry = null;
        _scope = string.Empty;
        _triggerSeenEnabled = false;
        _reward = null;
        _rewardFound = false;
        _rewardTaken = false;
        _rewardHolder = ulong.MaxValue;
        _rewardSearches = 0;
        _nextRewardSearchAt = 0f;
        Credits.Reset();
        _lastStepActor = ulong.MaxValue;
        _caseOpener = ulong.MaxValue;
        ActorRoots.Clear();
        PropScratch.Clear();
        BehaviourScratch.Clear();
        _targetsController = null;
        _targetsEntry = null;
        _targetsPropCount = -2;
    }

    /// <summary>
    /// Returns SideObjectiveSnapshot.None unless a controller is cached or found, its host reading
    /// succeeds, an objective is chosen and the entry name is not empty. Otherwise it builds the
    /// snapshot and reconciles credits.
    /// </summary>
    internal static SideObjectiveSnapshot PollHost(float now)
    {
        using (new Escalations._Shared.MoonContractTimingScope("SideObjective.Interior.Attribution"))
        {
            // Runs on every poll so the hook callbacks and patches are in place before any step
            // can happen.
            EnsureAttribution();
        }
        var controller = EnsureController(now);
        var snapshot = SideObjectiveSnapshot.None;
        var reading = default(WesleysInteriorToolsCompat.HostReading);
        if (controller != null
            && WesleysInteriorToolsCompat.TryReadHost(controller, ref reading)
            && reading.Chosen
            && !string.IsNullOrEmpty(reading.EntryName))
        {
            WesleyPropReservations.OnObjectivePropsPolled(controller, reading.EntryName);
            if (reading.TriggerColliderEnabled == 1)
            {
                // Once the trigger collider reads 1, the flag stays set until ResetRunState, even
                // if the trigger is later disabled.
                _triggerSeenEnabled = true;
            }

            // The && short-circuits, so the reward lookup and its throttled search only run after
            // the controller reports the reward as spawned.
            var rewardClaimed = reading.RewardSpawned && IsRewardTaken(controller, now);
            snapshot = new SideObjectiveSnapshot(
                SideObjectiveSource.WesleyInterior,
                ResolveScope(controller, reading.EntryName),
                reading.EntryName,
                reading.Count,
                reading.Required,
                SideObjectiveWesleyInteriorRules.Completed(
                    reading.Completed, reading.Count, reading.Required, reading.RewardSpawned),
                SideObjectiveWesleyInteriorRules.RewardClaimed(
                    _triggerSeenEnabled, reading.TriggerColliderEnabled, rewardClaimed),
                false);
            // Publishes steps, completion and claim that the hooks did not already take from the
            // ledger.
            ReconcileCredits(in snapshot);
        }

        return snapshot;
    }

    /// <summary>
    /// Rebuilds the sight targets only when the objective changes; otherwise it leaves them as they
    /// are.
    /// </summary>
    internal static void RefreshSightTargets(in SideObjectiveSnapshot current, float now)
    {
        if (current.Source != SideObjectiveSource.WesleyInterior)
        {
            // Resets the cache keys without touching the sight targets, so a later return to this
            // source forces a rebuild.
            _targetsController = null;
            _targetsEntry = null;
            _targetsPropCount = -2;
            return;
        }

        var controller = EnsureController(now);
        if (controller == null)
        {
            // Clears only when something was built earlier, so a missing controller does not clear
            // the targets on every call.
            if (_targetsController != null || _targetsPropCount != -2)
            {
                SideObjectiveSight.ClearTargets();
                _targetsController = null;
                _targetsEntry = null;
                _targetsPropCount = -2;
            }

            return;
        }

        // Rebuild only when the controller, objective entry or objective prop count changes.
        var propCount = WesleysInteriorToolsCompat.CountObjectiveProps(controller);
        if (ReferenceEquals(controller, _targetsController)
            && string.Equals(current.Entry, _targetsEntry, System.StringComparison.Ordinal)
            && propCount == _targetsPropCount)
        {
            return;
        }

        // The keys are stored before the rebuild, so the next call with the same controller, entry
        // and count returns early.
        _targetsController = controller;
        _targetsEntry = current.Entry;
        _targetsPropCount = propCount;
        SideObjectiveSight.ClearTargets();
        SideObjectiveSight.SetCaseTrigger(WesleysInteriorToolsCompat.GetCaseTrigger(controller));
        PropScratch.Clear();
        WesleysInteriorToolsCompat.CollectObjectiveProps(controller, current.Entry, PropScratch);
        var copy = SideObjectiveCopyTable.Lookup(current.Scope, current.Entry);
        // Only spawned-enemy objectives allow point targets and add the enemy types from spawners.
        var spawnedSubject = copy.Sight == SideObjectiveSightKind.SpawnedEnemy;
        var enemyTypes = 0;
        for (var i = 0; i < PropScratch.Count; i++)
        {
            using (new Escalations._Shared.MoonContractTimingScope("SideObjective.Interior.Target"))
            {
                var prop = PropScratch[i];
                SideObjectiveSight.AddProp(prop, allowPointTarget: spawnedSubject);
                if (spawnedSubject)
                {
                    // For spawned-enemy objectives, the enemy types the prop's spawners can summon
                    // are sight targets too.
                    enemyTypes += AddSpawnerEnemyTypes(prop);
                }
            }
        }

        Bootstrap.ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.Side] Sight targets for '{current.Entry}' ({current.Scope}): {PropScratch.Count} prop(s)"
            + (spawnedSubject ? $", {enemyTypes} spawned enemy type(s)." : "."));
        // Empties the shared scratch so it holds no references between calls.
        PropScratch.Clear();
    }

    /// <summary>
    /// Picks the active objective prop closest to near by squared distance; for props at 3 m and 5
    /// m, 9 beats 25. It returns false for another source, no objective, a completed objective, a
    /// spawned-enemy objective, no cached controller or no active prop. It reads _controller
    /// directly, so it never starts a search.
    /// </summary>
    internal static bool TryResolvePinSubject(Vector3 near, out Transform subject, out Vector3 point)
    {
        subject = null;
        point = default;
        var current = SideObjectiveNetwork.Current;
        if (current.Source != SideObjectiveSource.WesleyInterior
            || !current.HasObjective
            || current.Completed
            || SideObjectiveCopyTable.Lookup(current.Scope, current.Entry).Sight == SideObjectiveSightKind.SpawnedEnemy)
        {
            return false;
        }

        var controller = _controller;
        if (controller == null)
        {
            return false;
        }

        PropScratch.Clear();
        WesleysInteriorToolsCompat.CollectObjectiveProps(controller, current.Entry, PropScratch);
        var best = float.MaxValue;
        for (var i = 0; i < PropScratch.Count; i++)
        {
            var prop = PropScratch[i];
            if (prop == null || !prop.gameObject.activeInHierarchy)
            {
                continue;
            }

            var distance = (prop.transform.position - near).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                subject = prop.transform;
            }
        }

        PropScratch.Clear();
        if (subject == null)
        {
            return false;
        }

        point = SideObjectiveScanPins.SubjectPoint(subject);
        return true;
    }

    private static void EnsureAttribution()
    {
        // The callbacks are assigned once, keyed on StepIncreased being unset; the patch check
        // still runs on every call.
        if (WesleysInteriorToolsCompat.StepIncreased == null)
        {
            WesleysInteriorToolsCompat.StepIncreased = OnStepIncreased;
            WesleysInteriorToolsCompat.CaseOpened = OnCaseOpened;
        }

        WesleysInteriorToolsCompat.EnsureAttributionPatches();
    }

    /// <summary>
    /// Runs from the step hook, on the server only. If no controller is cached yet, it adopts the
    /// hooked one and marks it found, which ends the search. The actor is kept in _lastStepActor so
    /// ReconcileCredits can later credit completion to whoever made the last step.
    /// </summary>
    private static void OnStepIncreased(NetworkBehaviour controller, ulong sender)
    {
        if (!SideObjectiveNetwork.IsServer || !SideObjectiveRuntime.AcceptsState())
        {
            return;
        }

        if (_controller == null)
        {
            _controller = controller;
            _controllerFound = true;
        }

        var reading = default(WesleysInteriorToolsCompat.HostReading);
        if (!WesleysInteriorToolsCompat.TryReadHost(controller, ref reading)
            || !reading.Chosen
            || string.IsNullOrEmpty(reading.EntryName))
        {
            return;
        }

        var scope = ResolveScope(controller, reading.EntryName);
        var actor = ResolveActor(controller, reading.EntryName, sender);
        _lastStepActor = actor;
        Credits.Begin(SideObjectiveSource.WesleyInterior, scope, reading.EntryName);
        var displayName = SideObjectiveCopyTable.DisplayName(scope);
        // Keeps taking steps until the ledger has none left to hand out for this Count and
        // Required.
        while (Credits.TryTakeStep(reading.Count, reading.Required, out var step))
        {
            ContractProgressionEvents.PublishSideObjectiveStepCompleted(
                CreditSource,
                reading.EntryName,
                displayName,
                step,
                actor);
        }

        // Completion here needs the count met with a positive requirement; a Required of 0 never
        // completes through this hook.
        if (reading.Required > 0
            && reading.Count >= reading.Required
            && Credits.TryTakeCompletion())
        {
            ContractProgressionEvents.PublishSideObjectiveCompleted(
                CreditSource,
                reading.EntryName,
                displayName,
                reading.Required,
                actor);
        }
    }

    /// <summary>
    /// Keeps the first attributable opener for the round; later openings are ignored once one is
    /// recorded.
    /// </summary>
    private static void OnCaseOpened(NetworkBehaviour controller, ulong sender)
    {
        if (!SideObjectiveNetwork.IsServer
            || !SideObjectiveRuntime.AcceptsState()
            || ContractProgressionEventIds.IsAttributable(_caseOpener))
        {
            return;
        }

        var reading = default(WesleysInteriorToolsCompat.HostReading);
        // When the reading fails, the entry is null, so ResolveActor checks only the case trigger
        // and the controller transform, not the props.
        var entry = WesleysInteriorToolsCompat.TryReadHost(controller, ref reading) && reading.Chosen
            ? reading.EntryName
            : null;
        _caseOpener = ResolveActor(controller, entry, sender);
    }

    /// <summary>
    /// The poll has no actor, so steps published here carry the unknown client ID.
    /// </summary>
    private static void ReconcileCredits(in SideObjectiveSnapshot reading)
    {
        Credits.Begin(reading.Source, reading.Scope, reading.Entry);
        var displayName = SideObjectiveCopyTable.DisplayName(reading.Scope);
        while (Credits.TryTakeStep(reading.Count, reading.Required, out var step))
        {
            ContractProgressionEvents.PublishSideObjectiveStepCompleted(
                CreditSource, reading.Entry, displayName, step, ContractProgressionEventIds.UnknownPlayerClientId);
        }

        if (reading.Completed && Credits.TryTakeCompletion())
        {
            // Completion with the count met goes to the last step's actor. Completion without it,
            // as the rules may allow through the reward, goes to the case opener.
            var requirementSatisfied = reading.Required > 0 && reading.Count >= reading.Required;
            ContractProgressionEvents.PublishSideObjectiveCompleted(
                CreditSource,
                reading.Entry,
                displayName,
                reading.Required,
                requirementSatisfied ? _lastStepActor : _caseOpener);
        }

        // Credit the reward to the player who opened the case, else to the first player seen
        // holding the reward.
        if (reading.RewardClaimed && Credits.TryTakeClaim())
        {
            var holder = ContractProgressionEventIds.IsAttributable(_caseOpener)
                ? _caseOpener
                : _rewardHolder;
            ContractProgressionEvents.PublishSideObjectiveRewardClaimed(
                CreditSource, reading.Entry, displayName, holder);
        }
    }

    /// <summary>
    /// A nonzero sender is returned as is. Netcode's server client ID is 0, so a zero sender is
    /// credited to the host's local player only if that player is controlled, alive and interacting
    /// with the case trigger, an objective prop or the controller.
    /// </summary>
    private static ulong ResolveActor(NetworkBehaviour controller, string entry, ulong sender)
    {
        if (sender != 0UL)
        {
            return sender;
        }

        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
        {
            return ContractProgressionEventIds.UnknownPlayerClientId;
        }

        // ActorRoots is filled from the prop transforms only for this check and is emptied again
        // before returning.
        ActorRoots.Clear();
        if (!string.IsNullOrEmpty(entry))
        {
            PropScratch.Clear();
            WesleysInteriorToolsCompat.CollectObjectiveProps(controller, entry, PropScratch);
            for (var i = 0; i < PropScratch.Count; i++)
            {
                ActorRoots.Add(PropScratch[i].transform);
            }

            PropScratch.Clear();
        }

        var attributable = SideObjectiveSight.IsInteractingWithTarget(
            player,
            WesleysInteriorToolsCompat.GetCaseTrigger(controller),
            ActorRoots,
            controller.transform);
        ActorRoots.Clear();
        return attributable ? player.actualClientId : ContractProgressionEventIds.UnknownPlayerClientId;
    }

    private static NetworkBehaviour EnsureController(float now)
    {
        if (_controller != null) return _controller;
        // One successful or bounded miss per round. There is intentionally no
        // per-frame whole-scene GameObject walk after that bounded miss.
        if (_controllerFound || _controllerSearches >= MaxControllerSearches || now < _nextControllerSearchAt) return null;
        var roundManager = RoundManager.Instance;
        // Until the dungeon has finished generating for all players the host would search an
        // empty scene; do not consume the bounded searches on it.
        if (roundManager != null && !roundManager.dungeonFinishedGeneratingForAllPlayers
            && SideObjectiveNetwork.IsServer)
        {
            return null;
        }
        // Each try uses up one search and pushes the next allowed time forward; a try at now = 10
        // blocks the next one until 12.
        _controllerSearches++;
        _nextControllerSearchAt = now + ControllerSearchIntervalSeconds;
        using (new Escalations._Shared.MoonContractTimingScope("SideObjective.Interior.ControllerSearch"))
        {
            _controller = WesleysInteriorToolsCompat.FindController();
        }

        if (_controller != null)
        {
            _controllerFound = true;
            Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Side] Found Wesley's objective controller (search {_controllerSearches}).");
        }
        else if (_controllerSearches >= MaxControllerSearches)
        {
            Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Side] No Wesley objective controller after {MaxControllerSearches} searches; none this round.");
        }

        return _controller;
    }

    private static string ResolveScope(NetworkBehaviour controller, string entryName)
    {
        // The scope, even an empty one, is cached per entry, so a missing entry is looked up and
        // logged only once until the entry changes.
        if (string.Equals(entryName, _scopeEntry, System.StringComparison.Ordinal))
        {
            return _scope;
        }

        var count = WesleysInteriorToolsCompat.ReadEntryNames(controller, EntryNames);
        _scope = SideObjectiveCopyTable.ResolveScope(entryName, EntryNames, count);
        _scopeEntry = entryName;
        if (string.IsNullOrEmpty(_scope))
        {
            Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Side] Wesley entry '{entryName}' is not in the copy table; using the generic copy.");
        }

        return _scope;
    }

    /// <summary>
    /// The taken flag only ever turns on. A found reward counts as taken once it is held, was held
    /// before, or has been destroyed. A reward not yet found leaves the flag as it was.
    /// </summary>
    private static bool IsRewardTaken(NetworkBehaviour controller, float now)
    {
        if (_reward == null)
        {
            if (_rewardFound)
            {
                // A reward that was found and has since been destroyed counts as taken.
                _rewardTaken = true;
                return true;
            }

            _reward = FindReward(controller, now);
            if (_reward == null)
            {
                return _rewardTaken;
            }

            _rewardFound = true;
        }

        // The holder is only recorded while no attributable holder is stored, so the first player
        // seen holding it keeps the credit.
        if (_reward.isHeld && _reward.playerHeldBy != null && !ContractProgressionEventIds.IsAttributable(_rewardHolder))
        {
            _rewardHolder = ContractProgressionEvents.ResolveClientId(_reward.playerHeldBy);
        }
        _rewardTaken |= _reward.isHeld || _reward.hasBeenHeld;
        return _rewardTaken;
    }

    /// <summary>
    /// A missing reward spawn point returns null without using up a search. The reward is first
    /// looked for under the spawn point, then as the nearest reward item within 4 m that is not in
    /// the ship room.
    /// </summary>
    private static GrabbableObject FindReward(NetworkBehaviour controller, float now)
    {
        if (_rewardSearches >= MaxRewardSearches || now < _nextRewardSearchAt) return null;
        var rewardSpawn = WesleysInteriorToolsCompat.GetRewardSpawn(controller);
        if (rewardSpawn == null)
        {
            return null;
        }

        _rewardSearches++;
        _nextRewardSearchAt = now + RewardSearchIntervalSeconds;
        var spawned = rewardSpawn.GetComponentInChildren<GrabbableObject>();
        if (spawned != null)
        {
            return spawned;
        }

        var center = rewardSpawn.position;
        // Starts at the squared radius, so an item at 3 m (9) is accepted and one at 5 m (25) is
        // not.
        var best = RewardSearchRadiusMeters * RewardSearchRadiusMeters;
        GrabbableObject nearest = null;
        using (new Escalations._Shared.MoonContractTimingScope("SideObjective.Interior.RewardSearch"))
        {
            SpawnedNetworkSearch.FindAll(typeof(GrabbableObject), ItemScratch);
            for (var i = 0; i < ItemScratch.Count; i++)
            {
                var item = (GrabbableObject)ItemScratch[i];
                if (item == null || item.isInShipRoom
                    || !WesleysInteriorToolsCompat.IsRewardItem(controller, item.itemProperties))
                {
                    continue;
                }

                var distance = (item.transform.position - center).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = item;
                }
            }

            // The shared item list is emptied before returning so it keeps no references to the
            // items.
            ItemScratch.Clear();
            return nearest;
        }
    }

    /// <summary>
    /// Returns how many enemy types it added across all behaviours under the prop, inactive
    /// children included.
    /// </summary>
    private static int AddSpawnerEnemyTypes(Component prop)
    {
        if (prop == null)
        {
            return 0;
        }

        var count = 0;
        BehaviourScratch.Clear();
        prop.GetComponentsInChildren(true, BehaviourScratch);
        for (var i = 0; i < BehaviourScratch.Count; i++)
        {
            var behaviour = BehaviourScratch[i];
            if (behaviour == null)
            {
                continue;
            }

            // Types with no spawner fields come back as null from the cache and are skipped.
            var fields = GetSpawnerFields(behaviour.GetType());
            if (fields == null)
            {
                continue;
            }

            try
            {
                var direct = 0;
                for (var f = 0; f < fields.Direct.Length; f++)
                {
                    if (fields.Direct[f].GetValue(behaviour) is EnemyType enemyType && enemyType != null)
                    {
                        SideObjectiveSight.AddEnemyType(enemyType);
                        direct++;
                    }
                }

                // The pool adds to the direct fields when the random flag is set, and stands in
                // for them when no direct field holds an enemy type.
                var spawnRandom = fields.RandomFlag != null
                    && fields.RandomFlag.GetValue(behaviour) is bool ticketPoolEnabled
                    && ticketPoolEnabled;
                // With one direct type and the flag off, the pool is skipped. With no direct type,
                // the pool is read even when the flag is off.
                if (fields.Pool != null && (spawnRandom || direct == 0) && fields.Pool.GetValue(behaviour) is System.Collections.IList pool)
                {
                    for (var p = 0; p < pool.Count; p++)
                    {
                        if (pool[p] != null && fields.PoolEnemy.GetValue(pool[p]) is EnemyType enemyType
                            && enemyType != null)
                        {
                            SideObjectiveSight.AddEnemyType(enemyType);
                            count++;
                        }
                    }
                }

                count += direct;
            }
            catch
            {
                // A reflection failure on an unrelated script must not break the pass.
            }
        }

        BehaviourScratch.Clear();
        return count;
    }

    /// <summary>Reflected spawner fields, resolved once per behaviour type; their values are read
    /// on each pass.</summary>
    private sealed class SpawnerFields
    {
        /// <summary>
        /// Every public instance field of type EnemyType.
        /// </summary>
        internal System.Reflection.FieldInfo[] Direct;
        internal System.Reflection.FieldInfo RandomFlag;
        /// <summary>
        /// The first public list field whose element type has an EnemyType field; PoolEnemy is that
        /// field.
        /// </summary>
        internal System.Reflection.FieldInfo Pool;
        internal System.Reflection.FieldInfo PoolEnemy;
    }

    /// <summary>
    /// Reflects each behaviour type once and caches the result, a null included, so later passes
    /// only read values.
    /// </summary>
    private static SpawnerFields GetSpawnerFields(System.Type type)
    {
        if (SpawnerFieldCache.TryGetValue(type, out var cached))
        {
            return cached;
        }

        var direct = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
        System.Reflection.FieldInfo random = null;
        System.Reflection.FieldInfo pool = null;
        System.Reflection.FieldInfo poolEnemy = null;
        foreach (var field in type.GetFields(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            var fieldType = field.FieldType;
            if (fieldType == typeof(EnemyType))
            {
                direct.Add(field);
            }
            else if (fieldType == typeof(bool)
                     && string.Equals(field.Name, "spawnRandom", System.StringComparison.Ordinal))
            {
                // Matched by name on any type; without it only the direct fields are used.
                random = field;
            }
            else if (pool == null && typeof(System.Collections.IList).IsAssignableFrom(fieldType))
            {
                // An array gives its element type and a one-argument generic gives its argument:
                // List<Foo> gives Foo, while a non-generic ArrayList gives null.
                var element = fieldType.IsArray
                    ? fieldType.GetElementType()
                    : fieldType.IsGenericType && fieldType.GetGenericArguments().Length == 1
                        ? fieldType.GetGenericArguments()[0]
                        : null;
                // Value-type elements are excluded.
                var enemyField = element != null && !element.IsValueType ? FindEnemyTypeField(element) : null;
                if (enemyField != null)
                {
                    pool = field;
                    poolEnemy = enemyField;
                }
            }
        }

        // A spawnRandom flag alone does not produce an entry; a direct field or a pool is needed.
        SpawnerFields fields = direct.Count > 0 || pool != null
            ? new SpawnerFields { Direct = direct.ToArray(), RandomFlag = random, Pool = pool, PoolEnemy = poolEnemy }
            : null;
        SpawnerFieldCache[type] = fields;
        return fields;
    }

    private static System.Reflection.FieldInfo FindEnemyTypeField(System.Type element)
    {
        // The enemy field is found by its type, not by its position.
        foreach (var field in element.GetFields(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Returns the first EnemyType field that GetFields yields.
            if (field.FieldType == typeof(EnemyType))
            {
                return field;
            }
        }

        return null;
    }

    private static string _scope = string.Empty;
    /// <summary>
    /// First player seen holding the reward; the claim falls back to it when no case opener is
    /// attributable.
    /// </summary>
    private static ulong _rewardHolder = ContractProgressionEventIds.UnknownPlayerClientId;
    private static readonly SideObjectiveCreditLedger Credits = new();
    /// <summary>
    /// Set by each step hook and used for completion credit when the count is met.
    /// </summary>
    private static ulong _lastStepActor = ContractProgressionEventIds.UnknownPlayerClientId;
    private static ulong _caseOpener = ContractProgressionEventIds.UnknownPlayerClientId;
    private static readonly System.Collections.Generic.List<Transform> ActorRoots = new(16);
    /// <summary>
    /// Shared scratch list that RefreshSightTargets, TryResolvePinSubject and ResolveActor each
    /// fill and empty within one call; none of them keeps it across another.
    /// </summary>
    private static readonly System.Collections.Generic.List<Component> PropScratch = new(16);
    private static readonly System.Collections.Generic.List<MonoBehaviour> BehaviourScratch = new(16);
    private static readonly System.Collections.Generic.List<Component> ItemScratch = new(64);
    private static readonly System.Collections.Generic.Dictionary<System.Type, SpawnerFields> SpawnerFieldCache = new();
    /// <summary>
    /// Reset value for the prop-count key; RefreshSightTargets compares against it to tell whether
    /// targets were built.
    /// </summary>
    private static int _targetsPropCount = -2;
}
