/*
 * Reads another plugin's side-objective controller by reflection and turns its fields into plain
 * values, names and component lists for the rest of the mod. Member lookup happens lazily on the
 * first IsUsable read: EnsureResolved binds field infos and typed read delegates once. Every
 * reader checks the resulting flag and passes exceptions to Fail, which clears that flag for the
 * session. EnsureAttributionPatches separately finds the network-generated handlers of two server
 * RPCs by scanning their IL. It adds Harmony postfixes that raise StepIncreased or CaseOpened with
 * the sender's client id, on the server only. Attribution always goes through IsUsable first, so
 * resolution has already run before any handler is searched.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Core.Compatibility;

/// <summary>
/// Reads the optional side objectives of Wesley's Interior Tools by
/// reflection. Without that plugin IsUsable is false and nothing here runs.
/// Nothing here writes to the plugin's state; it is only read, and the
/// plugin's RPC handlers are observed to credit steps to players.
///
/// On a version other than the verified one every accessor resolves
/// defensively, and a missing member stands the feature down for the session
/// rather than failing.
/// </summary>
internal static class WesleysInteriorToolsCompat
{
    /// Wesley's plugin GUID.
    internal const string PluginGuid = "MagicWesley.WesleysInteriorTools";

    /// <summary>
    /// Put at the front of every log line from this class so its messages can be filtered together.
    /// </summary>
    private const string LogPrefix = "[MoonContracts.Wesley]";

    // Type and member names looked up in Wesley's assembly.
    private const string ControllerTypeName = "WesleysInteriorTools.Features.OptionalObjectiveController";
    /// <summary>
    /// Full type names are looked up with throwOnError false, so a renamed type lands in the
    /// missing list instead of throwing.
    /// </summary>
    private const string EntryTypeName = "WesleysInteriorTools.Features.OptionalObjectiveEntry";
    private const string PrefabTypeName = "WesleysInteriorTools.Features.OptionalObjectivePrefab";
    /// <summary>
    /// These RPCs are never called from here; FindRpcHandler only matches their names against call
    /// targets in the generated handler IL.
    /// </summary>
    private const string IncreaseRpcName = "IncreaseObjectiveCounterServerRpc";
    private const string CaseOpenRpcName = "UpdateTriggerInteractServerRpc";
    /// <summary>
    /// Name prefix of the static handlers that Netcode code generation emits per RPC; only methods
    /// starting with it are scanned.
    /// </summary>
    private const string RpcHandlerPrefix = "__rpc_handler_";
    /// <summary>
    /// Only quoted in the missing-members warning, so a log reader can compare it against the
    /// installed plugin.
    /// </summary>
    private const string VerifiedAgainstVersion = "WesleysInteriorTools 1.0.3 (Shenanigans 1.0.0 and 1.0.16)";

    /// <summary>
    /// _resolved flips to true at the start of EnsureResolved, before any lookup, so resolution
    /// runs at most once even when it fails; _usable can later drop to false through Fail but is
    /// only ever set in EnsureResolved.
    /// </summary>
    private static bool _resolved;
    private static bool _usable;

    private static Type _controllerType;
    private static FieldInfo _entriesField;
    /// <summary>
    /// Read delegates for value-type fields, null when the member did not resolve. _completed and
    /// _rewardSpawned are optional and null-checked before use, while the other delegates are
    /// required for _usable.
    /// </summary>
    private static Func<object, int> _currentIndex;
    private static Func<object, bool> _searched;
    private static FieldInfo _prefabsField;
    private static FieldInfo _entryNameField;
    private static Func<object, int> _entryRequired;
    private static Func<object, int> _entryAmount;
    private static FieldInfo _prefabNameField;
    private static Func<object, bool> _prefabEnableObject;
    private static Func<object, bool> _completed;
    private static Func<object, bool> _rewardSpawned;
    /// <summary>
    /// Optional Unity-object fields; each reader that uses them tests for null first and returns
    /// null, false or -1 instead of standing the feature down.
    /// </summary>
    private static FieldInfo _triggerColliderField;
    private static FieldInfo _interactTriggerField;
    private static FieldInfo _rewardSpawnTransformField;
    private static FieldInfo _rewardItemBadField;
    private static FieldInfo _rewardItemMediumField;
    private static FieldInfo _rewardItemGoodField;

    /// Set once the attribution patch has been attempted, so a failure is
    /// logged once rather than retried.
    private static bool _attributionAttempted;

    /// The patches crediting a side objective step to the player who made it,
    /// held so they can be removed when installing them fails.
    private static Harmony _attributionHarmony;

    /// Raised after the increase RPC and the case-open RPC have run, with the
    /// controller and the sending client. Raised only on the server.
    internal static Action<NetworkBehaviour, ulong> StepIncreased;
    internal static Action<NetworkBehaviour, ulong> CaseOpened;

    /// True once the plugin resolved and picks up side objectives.
    internal static bool IsUsable
    {
        get
        {
            // The first read triggers resolution, so callers need no separate setup call; after
            // that this is a plain flag read.
            if (!_resolved)
            {
                EnsureResolved();
            }

            return _usable;
        }
    }

    /// The spawned OptionalObjectiveController, or null when none is found.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static NetworkBehaviour FindController()
    {
        if (!IsUsable)
        {
            return null;
        }

        try
        {
            // Takes the first spawned network object of the controller type; any exception goes
            // through Fail and disables every reader, not just this one.
            return SpawnedNetworkSearch.FindFirst(_controllerType) as NetworkBehaviour;
        }
        catch (Exception e)
        {
            Fail("finding the objective controller", e);
            return null;
        }
    }

    /// <summary>
    /// Reads the chosen objective, step counts and finish flags from the
    /// controller. Returns false when the controller or its entries cannot be
    /// read. TriggerColliderEnabled: 1 enabled, 0 disabled, -1 not there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryReadHost(NetworkBehaviour controller, ref HostReading reading)
    {
        reading = default;
        // Set before any early return, so a false result or an unchosen objective always leaves
        // Chosen false and the collider state at -1.
        reading.TriggerColliderEnabled = -1;
        if (!IsUsable || controller == null)
        {
            return false;
        }

        try
        {
            // Returns true with Chosen false when the controller is not spawned or has not
            // searched its objectives yet, so "nothing chosen" stays distinct from "unreadable",
            // which returns false.
            if (!controller.IsSpawned || !_searched(controller))
            {
                return true;
            }

            IList entries = _entriesField.GetValue(controller) as IList;
            if (entries == null)
            {
                return true;
            }

            int index = _currentIndex(controller);
            // Example: CurrentEnabledObjective 3 with two entries fails the bound check and yields
            // true with Chosen false; a negative index or a null entry is handled the same way.
            if (index < 0 || index >= entries.Count || entries[index] == null)
            {
                return true;
            }

            object entry = entries[index];
            reading.Chosen = true;
            // A null or non-string name becomes empty, so EntryName is never null once Chosen is
            // set.
            reading.EntryName = _entryNameField.GetValue(entry) as string ?? string.Empty;
            reading.Required = _entryRequired(entry);
            reading.Count = _entryAmount(entry);
            // When the optional accessors did not resolve, these flags read false instead of
            // failing the whole reading.
            reading.Completed = _completed != null && _completed(controller);
            reading.RewardSpawned = _rewardSpawned != null && _rewardSpawned(controller);

            // Only reported when the trigger collider exists.
            if (_triggerColliderField != null)
            {
                Collider reward = _triggerColliderField.GetValue(controller) as Collider;
                // Unity's overloaded comparison treats a destroyed collider as null, which leaves
                // the value at -1.
                if (reward != null)
                {
                    reading.TriggerColliderEnabled = reward.enabled ? 1 : 0;
                }
            }

            return true;
        }
        catch (Exception e)
        {
            Fail("reading the objective controller", e);
            // Discards fields written before the exception, so a failed reading never carries
            // partial values.
            reading = default;
            reading.TriggerColliderEnabled = -1;
            return false;
        }
    }

    /// Fills up to names.Length slots with the objective entry names, in the
    /// controller's list order. Returns how many slots were filled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int ReadEntryNames(NetworkBehaviour controller, string[] names)
    {
        if (!IsUsable || controller == null || names == null)
        {
            return 0;
        }

        try
        {
            IList entries = _entriesField.GetValue(controller) as IList;
            if (entries == null)
            {
                return 0;
            }

            // Example: six entries and a four-slot array fill slots 0 to 3 and return 4; slots
            // beyond the limit keep their old contents.
            int limit = Math.Min(entries.Count, names.Length);
            for (int i = 0; i < limit; i++)
            {
                // A null entry writes null into its slot and still counts toward the returned
                // number.
                names[i] = entries[i] != null ? _entryNameField.GetValue(entries[i]) as string : null;
            }

            return limit;
        }
        catch (Exception e)
        {
            Fail("reading the objective entries", e);
            return 0;
        }
    }

    /// <summary>
    /// Collects the active objective prefabs belonging to the named entry whose
    /// EnableObject flag is off, skipping ones already in the list. Returns how
    /// many prefabs the controller lists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int CollectObjectiveProps(
        NetworkBehaviour controller,
        string entryName,
        List<Component> props)
    {
        // props must be non-null; an empty entryName returns 0 without touching the list.
        if (!IsUsable || controller == null || string.IsNullOrEmpty(entryName))
        {
            return 0;
        }

        try
        {
            IList prefabs = _prefabsField.GetValue(controller) as IList;
            if (prefabs == null)
            {
                return 0;
            }

            // The return value is the full prefab count, the same however many props matched or
            // were already present.
            for (int i = 0; i < prefabs.Count; i++)
            {
                object prefab = prefabs[i];
                // The second test uses Unity's overloaded null check, catching destroyed
                // components that the type pattern lets through; inactive objects are skipped too.
                if (prefab is not Component component || component == null
                    || !component.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Names compare ordinally, so case must match exactly; a null ObjectiveName never
                // matches the non-empty entryName.
                if (!string.Equals(_prefabNameField.GetValue(prefab) as string, entryName, StringComparison.Ordinal))
                {
                    continue;
                }

                // Prefabs with EnableObject set are skipped, and the Contains check keeps repeated
                // calls with the same list from adding a component twice.
                if (_prefabEnableObject(prefab) || props.Contains(component))
                {
                    continue;
                }

                props.Add(component);
            }

            return prefabs.Count;
        }
        catch (Exception e)
        {
            Fail("reading the objective props", e);
            return 0;
        }
    }

    /// The prefab list count, or -1 when unreadable; diagnostics only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int CountObjectiveProps(NetworkBehaviour controller)
    {
        if (!IsUsable || controller == null)
        {
            return -1;
        }

        try
        {
            IList prefabs = _prefabsField.GetValue(controller) as IList;
            // Unlike CollectObjectiveProps, an unreadable or null list gives -1 rather than 0, so
            // zero here means the list exists but is empty.
            return prefabs != null ? prefabs.Count : -1;
        }
        catch (Exception e)
        {
            Fail("reading the objective props", e);
            return -1;
        }
    }

    /// The controller's interact trigger, or null when the member does not
    /// resolve.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static InteractTrigger GetCaseTrigger(NetworkBehaviour controller)
    {
        if (!IsUsable || controller == null || _interactTriggerField == null)
        {
            return null;
        }

        try
        {
            InteractTrigger trigger = _interactTriggerField.GetValue(controller) as InteractTrigger;
            // Folds a destroyed Unity object, which is non-null to the runtime but equals null
            // under Unity's operator, into a real null.
            return trigger != null ? trigger : null;
        }
        catch (Exception e)
        {
            Fail("reading the case trigger", e);
            return null;
        }
    }

    /// The bonus-case spawn transform, or null when unreadable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Transform GetRewardSpawn(NetworkBehaviour controller)
    {
        if (!IsUsable || controller == null || _rewardSpawnTransformField == null)
        {
            return null;
        }

        try
        {
            Transform spawn = _rewardSpawnTransformField.GetValue(controller) as Transform;
            // Same folding of a destroyed Unity object into a real null as in GetCaseTrigger.
            return spawn != null ? spawn : null;
        }
        catch (Exception e)
        {
            Fail("reading the reward spawn", e);
            return null;
        }
    }

    /// True when the item is one of Wesley's side-objective reward items
    /// (bad/medium/good). Reference comparison against the controller's three
    /// reward-item fields.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsRewardItem(NetworkBehaviour controller, Item item)
    {
        if (!IsUsable || controller == null || item == null)
        {
            return false;
        }

        try
        {
            // The three fields are checked in turn and the first reference match wins; an
            // unresolved field counts as no match.
            return IsSameItem(_rewardItemBadField, controller, item)
                || IsSameItem(_rewardItemMediumField, controller, item)
                || IsSameItem(_rewardItemGoodField, controller, item);
        }
        catch (Exception e)
        {
            Fail("reading the reward items", e);
            return false;
        }
    }

    private static bool IsSameItem(FieldInfo field, NetworkBehaviour controller, Item item)
    {
        // Reference equality, so only the same Item asset matches; a different object with equal
        // contents does not.
        return field != null && ReferenceEquals(field.GetValue(controller), item);
    }

    /// <summary>
    /// Hooks the generated handlers of the two RPCs a side objective step
    /// arrives through, so the player who sent it can be credited. Attempted
    /// once; when a handler does not resolve or patching fails, steps are
    /// credited to the whole crew.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void EnsureAttributionPatches()
    {
        if (_attributionAttempted || !IsUsable)
        {
            return;
        }

        // Set before any work, so a missing handler or a failed patch is not retried on later
        // calls.
        _attributionAttempted = true;
        // Start timestamp for the install time in the success log, turned into milliseconds
        // through Stopwatch.Frequency.
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            MethodInfo increaseHandler = FindRpcHandler(IncreaseRpcName);
            MethodInfo caseHandler = FindRpcHandler(CaseOpenRpcName);
            MethodInfo increasePostfix = typeof(WesleysInteriorToolsCompat)
                .GetMethod(nameof(IncreaseHandlerPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo casePostfix = typeof(WesleysInteriorToolsCompat)
                .GetMethod(nameof(CaseHandlerPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            // Both handlers must resolve; if either is missing neither is patched, and the warning
            // names the increase RPC whenever its handler is the missing one.
            if (increaseHandler == null || caseHandler == null)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Could not find the RPC handler for "
                    + $"{(increaseHandler == null ? IncreaseRpcName : CaseOpenRpcName)}; side objective "
                    + "credits go to the whole crew.");
                return;
            }

            // The Harmony id groups these two patches, so UnpatchSelf below removes exactly them.
            _attributionHarmony = new Harmony("com.zenririx.company.wesley.sideobjective");
            _attributionHarmony.Patch(increaseHandler, postfix: new HarmonyMethod(increasePostfix));
            _attributionHarmony.Patch(caseHandler, postfix: new HarmonyMethod(casePostfix));
            ContractsBootstrap.Log?.LogInfo($"{LogPrefix} Attributing side objective steps from {increaseHandler.Name} and "
                + $"{caseHandler.Name} " + string.Format(
            "(installed in {0:0.0} ms).", (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Attribution patches failed; side objective "
                + $"credits go to the whole crew: {e.Message}");
            try
            {
                // Removes a postfix already installed on the first handler when the second Patch
                // call throws, so the pair is not left half installed.
                _attributionHarmony?.UnpatchSelf();
            }
            catch
            {
                // The patch set may be absent; the feature already degrades.
            }
        }
    }

    internal static void InstallAttributionIfLoaded()
    {
        // Only proceeds when the plugin is registered with a live instance;
        // EnsureAttributionPatches then resolves the members itself through IsUsable.
        if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info)
            && info != null && info.Instance != null)
        {
            EnsureAttributionPatches();
        }
    }

    /// Finds the generated RPC handler whose IL calls the named RPC method.
    private static MethodInfo FindRpcHandler(string rpcName)
    {
        // Generated handlers are static non-public methods declared on the controller type itself;
        // DeclaredOnly leaves out inherited ones.
        MethodInfo[] handlers = _controllerType.GetMethods(
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        for (int i = 0; i < handlers.Length; i++)
        {
            if (!handlers[i].Name.StartsWith(RpcHandlerPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Harmony decodes the handler body into opcode and operand pairs; a handler matches
            // when it calls a controller method with the RPC's exact name, and the first match in
            // reflection order is returned.
            foreach (KeyValuePair<OpCode, object> instruction in PatchProcessor.ReadMethodBody(handlers[i]))
            {
                if ((instruction.Key == OpCodes.Call || instruction.Key == OpCodes.Callvirt)
                    && instruction.Value is MethodInfo method
                    && method.DeclaringType == _controllerType
                    && string.Equals(method.Name, rpcName, StringComparison.Ordinal))
                {
                    return handlers[i];
                }
            }
        }

        return null;
    }

    /// Postfix on Wesley's RPC handler: the RPC has run; report it with the
    /// sending client. Never throws into the game.
    private static void IncreaseHandlerPostfix(NetworkBehaviour __0, __RpcParams __2)
    {
        // Harmony binds __0 and __2 by position to the handler's first and third arguments: the
        // target behaviour and the RPC parameters that carry the sender.
        Raise(StepIncreased, __0, __2);
    }

    private static void CaseHandlerPostfix(NetworkBehaviour __0, __RpcParams __2)
    {
        Raise(CaseOpened, __0, __2);
    }

    private static void Raise(Action<NetworkBehaviour, ulong> callback, NetworkBehaviour controller, __RpcParams rpcParams)
    {
        try
        {
            // The sender id is only read on the server, where the receive parameters hold it; on a
            // client, or with no subscriber, nothing is raised.
            if (callback == null || controller == null || !controller.IsServer)
            {
                return;
            }

            callback(controller, rpcParams.Server.Receive.SenderClientId);
        }
        catch (Exception e)
        {
            // Subscriber exceptions are swallowed so the game's RPC handling carries on; the gate
            // keyed by this string lets only the first failure of the session log.
            if (LogGate.Once("Contracted.Wesley.attributionFailed", LogScope.Session))
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Crediting a side objective step to its "
                    + $"player failed ({e.GetType().Name}: {e.Message}); that step is credited to the whole crew; "
                    + "later failures are not logged; check the side objective attribution handlers.");
            }
        }
    }

    private static void Fail(string what, Exception e)
    {
        if (!_usable)
        {
            return;
        }

        // Clearing _usable first makes the warning appear once: later failures hit the guard above
        // and return silently, and every reader then short-circuits on IsUsable.
        _usable = false;
        ContractsBootstrap.Log?.LogWarning(
            $"{LogPrefix} Failed {what}; Wesley side objectives stand down for this session: "
            + $"{e.GetType().Name}: {e.Message}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnsureResolved()
    {
        if (_resolved)
        {
            return;
        }

        // Set before any lookup, so an absent plugin or a thrown exception is not resolved again
        // on later IsUsable reads.
        _resolved = true;

        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info) || info == null)
        {
            ContractsBootstrap.Log?.LogInfo($"{LogPrefix} Wesley's Interior Tools not installed; side objectives stay off.");
            return;
        }

        List<string> missing = new List<string>();
        try
        {
            if (info.Instance == null)
            {
                ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Wesley's Interior Tools is registered but "
                    + "has no plugin instance; side objectives stay off.");
                return;
            }

            // Types are looked up in the assembly that defines the plugin's own instance type.
            Assembly assembly = info.Instance.GetType().Assembly;
            _controllerType = assembly.GetType(ControllerTypeName, throwOnError: false);
            Type entryType = assembly.GetType(EntryTypeName, throwOnError: false);
            Type prefabType = assembly.GetType(PrefabTypeName, throwOnError: false);
            BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            // A controller type that is not a NetworkBehaviour counts as missing, and its member
            // lookups are skipped, since every reader takes the controller as a NetworkBehaviour.
            if (_controllerType == null || !typeof(NetworkBehaviour).IsAssignableFrom(_controllerType))
            {
                missing.Add(ControllerTypeName);
                _controllerType = null;
            }
            else
            {
                _entriesField = Field(_controllerType, "ObjectiveEntries", null, missing, all);
                _currentIndex = ValueRef<int>(_controllerType, "CurrentEnabledObjective", missing, all);
                _searched = ValueRef<bool>(_controllerType, "ObjectivesSearched", missing, all);
                _prefabsField = Field(_controllerType, "Prefabs", null, missing, all);
                _completed = ValueRef<bool>(_controllerType, "IsObjectiveCompleted", missing, all);
                _rewardSpawned = ValueRef<bool>(_controllerType, "RewardSpawned", missing, all);
                _triggerColliderField = Field(_controllerType, "TriggerCollider", null, missing, all);
                _interactTriggerField = Field(_controllerType, "InteractTrigger", null, missing, all);
                _rewardSpawnTransformField = Field(_controllerType, "RewardSpawnTransform", null, missing, all);
                _rewardItemBadField = Field(_controllerType, "RewardItemBad", null, missing, all);
                _rewardItemMediumField = Field(_controllerType, "RewardItemMedium", null, missing, all);
                _rewardItemGoodField = Field(_controllerType, "RewardItemGood", null, missing, all);
            }

            if (entryType == null)
            {
                missing.Add(EntryTypeName);
            }
            else
            {
                _entryNameField = Field(entryType, "Name", typeof(string), missing, all);
                _entryRequired = ValueRef<int>(entryType, "CompletionsRequired", missing, all);
                _entryAmount = ValueRef<int>(entryType, "CompletionsAmount", missing, all);
            }

            if (prefabType == null)
            {
                missing.Add(PrefabTypeName);
            }
            else
            {
                _prefabNameField = Field(prefabType, "ObjectiveName", typeof(string), missing, all);
                _prefabEnableObject = ValueRef<bool>(prefabType, "EnableObject", missing, all);
            }

            // Only the required members decide _usable; optional ones may be null and only lower
            // the detail, as the warning below reports.
            _usable = _controllerType != null && _entriesField != null && _currentIndex != null
                && _searched != null && _prefabsField != null && _entryNameField != null
                && _entryRequired != null && _entryAmount != null && _prefabNameField != null
                && _prefabEnableObject != null;
        }
        catch (Exception e)
        {
            // An exception here leaves any members bound so far in place but the feature off, and
            // skips the missing-members warning.
            _usable = false;
            ContractsBootstrap.Log?.LogWarning($"{LogPrefix} Resolving Wesley's Interior Tools failed; side objectives stay off: {e.Message}");
            return;
        }

        // Example: one optional member missing with every required one present logs "1 member did
        // not resolve (side objectives still run with less detail)"; a missing required member
        // changes that part to "stay off".
        if (missing.Count > 0)
        {
            StringBuilder message = new StringBuilder();
            message.Append(LogPrefix).Append(" Wesley's Interior Tools is present but ")
                .Append(missing.Count).Append(missing.Count == 1 ? " member did not resolve" : " members did not resolve")
                .Append(_usable ? " (side objectives still run with less detail): " : " (side objectives stay off): ")
                .Append(string.Join(", ", missing.ToArray()))
                .Append(". Verified against ").Append(VerifiedAgainstVersion).Append('.');
            ContractsBootstrap.Log?.LogWarning(message.ToString());
            return;
        }

        ContractsBootstrap.Log?.LogInfo($"{LogPrefix} Wesley's Interior Tools detected; side objectives active.");
    }

    private static FieldInfo Field(
        Type type,
        string name,
        Type expected,
        List<string> missing,
        BindingFlags flags)
    {
        FieldInfo field = type.GetField(name, flags);
        // A null expected type accepts any field type; otherwise the type must match exactly, so a
        // field retyped to a subclass or another numeric type counts as missing.
        if (field != null && (expected == null || field.FieldType == expected))
        {
            return field;
        }

        // Records the short "Type.name" form for the warning and returns null, which callers treat
        // as unresolved.
        missing.Add($"{type.Name}.{name}");
        return null;
    }

    /// Field-ref accessor for a value field, or a reflection closure when the
    /// fast path does not resolve.
    private static Func<object, F> ValueRef<F>(Type type, string name, List<string> missing, BindingFlags flags)
    {
        FieldInfo field = Field(type, name, typeof(F), missing, flags);
        if (field == null)
        {
            return null;
        }

        try
        {
            // Harmony's field-ref accessor reads the field without a reflection call on each read;
            // the lambda wraps it as Func<object, F>.
            AccessTools.FieldRef<object, F> reference = AccessTools.FieldRefAccess<F>(type, name);
            return instance => reference(instance);
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogDebug($"{LogPrefix} No field-ref accessor for {type.Name}.{name}; "
                + $"reading it by reflection: {e.Message}");
            // The fallback boxes the value through FieldInfo.GetValue and unboxes it to F on each
            // read; the exact type check in Field keeps that cast valid.
            return instance => (F)field.GetValue(instance);
        }
    }

    /// <summary>Plain data copy of the host reading.</summary>
    internal struct HostReading
    {
        internal bool Chosen;
        internal string EntryName;
        /// <summary>
        /// Count is read from CompletionsAmount and Required from CompletionsRequired on the chosen
        /// entry.
        /// </summary>
        internal int Count;
        internal int Required;
        internal bool Completed;
        internal bool RewardSpawned;

        /// 1 enabled, 0 disabled, -1 not part of the reading.
        internal int TriggerColliderEnabled;
    }
}
