using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TelviVia.Escalations._Shared;

namespace TelviVia.Core.Compatibility;

/// <summary>
/// Reads Wesley's Interior Tools side-objective trials by reflection: the <c>TrialObject</c>
/// holders, tracked through their network spawn and despawn, and the <c>TriggerCounter</c>
/// component with its <c>TriggeredAmount</c> and <c>InteractEntries</c> fields.
/// Verified against WesleysInteriorTools 1.0.3 (Shenanigans 1.0.16), Wesley's Moons 7.0.13.
/// </summary>
internal static class WesleysTrialsCompat
{
    private const string LogPrefix = "[MoonContracts.Trials]";

    private const string TrialObjectTypeName = "WesleysInteriorTools.Features.TrialObject";

    private const string TriggerCounterTypeName = "WesleysInteriorTools.Features.TriggerCounter";

    private const string VerifiedAgainstVersion = "WesleysInteriorTools 1.0.3 (Shenanigans 1.0.16), Wesley's Moons 7.0.13";

    private static bool _resolved;
    private static bool _usable;
    private static bool _countersUsable;
    private static bool _lifecyclePatchesApplied;
    private static bool _tracksSpawns;
    private static bool _seeded;
    private static bool _fallbackRefreshed;
    private static Type? _trialObjectType;
    private static Type? _counterType;
    private static Func<object, int>? _counterAmount;
    private static System.Reflection.FieldInfo? _counterEntries;

    private static readonly List<UnityEngine.Component> LiveTrialObjects = new(32);
    private static readonly List<UnityEngine.Component> SeedScratch = new(32);

    /// <summary>True when the plugin is present and its trial holder type resolved, so a trial can be
    /// read.</summary>
    internal static bool IsUsable
    {
        get
        {
            // Resolution is lazy and runs once; the first read triggers it.
            if (!_resolved)
                EnsureResolved();
            return _usable;
        }
    }

    /// <summary>
    /// Patches the two lifecycle hooks that maintain the spawned-holder list. The patch is optional
    /// and idempotent: when the spawn hook does not resolve, the list may be refreshed once more on a
    /// later read.
    /// </summary>
    /// <param name="harmony">The plugin's Harmony instance.</param>
    internal static void ApplyLifecyclePatches(HarmonyLib.Harmony harmony)
    {
        WesleysInteriorToolsCompat.InstallAttributionIfLoaded();
        if (_lifecyclePatchesApplied || harmony is null || !IsUsable)
            return;
        // Set before patching, so a failed or partial patch is never attempted a second time.
        _lifecyclePatchesApplied = true;
        // Only the spawn hook decides whether later reads may refresh. If the despawn hook is
        // missing, destroyed holders are still dropped by the null sweep in FindTrialObjects.
        _tracksSpawns = TryPatchLifecycle(harmony, "OnNetworkSpawn", nameof(OnNetworkSpawn_Postfix));
        TryPatchLifecycle(harmony, "OnNetworkDespawn", nameof(OnNetworkDespawn_Postfix));
    }

    private static bool TryPatchLifecycle(HarmonyLib.Harmony harmony, string method, string postfixName)
    {
        try
        {
            // DeclaredOnly limits the patch to a method declared on the holder type itself.
            // Without it, an inherited base method could be patched for every NetworkBehaviour.
            System.Reflection.MethodInfo? target = _trialObjectType!.GetMethod(
                method,
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            if (target is null)
                return false;

            // The postfix takes the instance as Component, so this source needs no compile-time
            // reference to the trial holder type.
            harmony.Patch(
                target,
                postfix: new HarmonyLib.HarmonyMethod(
                    HarmonyLib.AccessTools.Method(typeof(WesleysTrialsCompat), postfixName)));
            return true;
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} Could not patch TrialObject.{method}: {ex.Message}");
            return false;
        }
    }

    private static void OnNetworkSpawn_Postfix(UnityEngine.Component __instance)
    {
        // The Contains check keeps a holder from being listed twice when both the seed walk and
        // the spawn hook report it. The reservation callback below still runs either way.
        if (__instance != null && !LiveTrialObjects.Contains(__instance))
            LiveTrialObjects.Add(__instance);
        TelviVia.Contracts._Shared.WesleyPropReservations.OnTrialObjectSpawned(__instance);
    }

    private static void OnNetworkDespawn_Postfix(UnityEngine.Component __instance)
    {
        // Removing a holder that is not in the list leaves the list unchanged.
        LiveTrialObjects.Remove(__instance);
        TelviVia.Contracts._Shared.WesleyPropReservations.OnTrialObjectDespawned(__instance);
    }

    /// <summary>Forgets the live trial objects at a run boundary, so the next search seeds the list
    /// again.</summary>
    internal static void ResetRunState()
    {
        // Clearing the seed and refresh flags lets the next FindTrialObjects walk the spawned
        // objects again.
        LiveTrialObjects.Clear();
        _seeded = false;
        _fallbackRefreshed = false;
    }

    /// <summary>
    /// Fills <paramref name="results"/> with the live trial holders that are active in the hierarchy.
    /// <para>
    /// The first call seeds the list from a walk of the spawned network objects. When the spawn hook
    /// could not be patched, a caller that allows it triggers one further refresh. Destroyed holders
    /// are dropped from the list.
    /// </para>
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void FindTrialObjects(List<UnityEngine.Component> results, bool allowFallbackRefresh)
    {
        results.Clear();
        if (!IsUsable)
            return;
        if (!_seeded)
        {
            // The flag is set before the walk, so a walk that throws is not retried on every call.
            _seeded = true;
            using (new MoonContractTimingScope("SideObjective.Trial.Seed"))
                RefreshTrialObjects();
        }
        else if (allowFallbackRefresh && !_tracksSpawns && !_fallbackRefreshed)
        {
            // Set before the walk for the same reason. At most one extra refresh happens per run,
            // until ResetRunState clears the flag.
            _fallbackRefreshed = true;
            using (new MoonContractTimingScope("SideObjective.Trial.Refresh"))
                RefreshTrialObjects();
        }

        int write = 0;
        // The holder list is compacted in place, keeping its order. Unity's overloaded null check
        // also catches destroyed holders. Example: with 5 entries of which 2 are destroyed, write
        // ends at 3 and RemoveRange(3, 2) trims the tail.
        for (int i = 0; i < LiveTrialObjects.Count; i++)
        {
            UnityEngine.Component body = LiveTrialObjects[i];
            if (body == null)
                continue;
            LiveTrialObjects[write++] = body;
            if (body.gameObject.activeInHierarchy)
                results.Add(body);
        }
        if (write < LiveTrialObjects.Count)
            LiveTrialObjects.RemoveRange(write, LiveTrialObjects.Count - write);
    }

    /// <summary>
    /// Fills the live list from a walk of the spawned network objects. A failure stands trials down
    /// for the session.
    /// </summary>
    private static void RefreshTrialObjects()
    {
        try
        {
            using (new MoonContractTimingScope("SideObjective.Trial.SpawnedWalk"))
                SpawnedNetworkSearch.FindAll(_trialObjectType!, SeedScratch);
            // Seeding replays the spawn postfix, so reservations see seeded holders exactly as
            // they see hooked ones.
            for (int i = 0; i < SeedScratch.Count; i++)
                OnNetworkSpawn_Postfix(SeedScratch[i]);
        }
        catch (Exception ex)
        {
            _usable = false;
            LiveTrialObjects.Clear();
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} Finding trial objects failed; trials stand down for this session: "
                + $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Runs even when the walk throws, so the scratch list never keeps holders between
            // calls.
            SeedScratch.Clear();
        }
    }

    /// <summary>
    /// The counter component on a trial holder's transform, or null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static UnityEngine.Component? GetCounter(UnityEngine.Transform? transform)
        => IsUsable && _countersUsable && transform != null
            ? transform.GetComponent(_counterType!) : null;

    /// <summary>
    /// Reads the counter's two values: <c>TriggeredAmount</c>, and the length of
    /// <c>InteractEntries</c>. False is safe.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryReadCounter(UnityEngine.Component? counter, out int amount, out int entries)
    {
        amount = 0;
        entries = 0;
        // IsUsable is not checked here, because _countersUsable is only set true during
        // resolution.
        if (!_countersUsable || counter == null)
            return false;
        try
        {
            amount = _counterAmount!(counter);
            // A null or non-list field value counts as 0 entries and still returns true.
            entries = (_counterEntries!.GetValue(counter) as System.Collections.IList)?.Count ?? 0;
            return true;
        }
        catch (Exception ex)
        {
            // One failure stands the counter reads down for the session rather than retrying every
            // frame.
            _countersUsable = false;
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} Reading a trial counter failed; counter steps keep their last value this round, and trials found later fall back to reveal plus completion: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnsureResolved()
    {
        if (_resolved)
            return;
        // Set first, so a missing plugin or a failure below is final for the session and IsUsable
        // stays false.
        _resolved = true;

        // An absent or unloaded plugin leaves trials off without any warning.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                WesleysInteriorToolsCompat.PluginGuid, out var info)
            || info is null
            || info.Instance == null)
            return;

        // The missing steps are named and the absent optional ones counted, so an incompatible build
        // degrades visibly.
        List<string> missing = new();
        int absentOptional = 0;
        try
        {
            var assembly = info.Instance.GetType().Assembly;
            _trialObjectType = assembly.GetType(TrialObjectTypeName, throwOnError: false);
            // The holder must be a NetworkBehaviour, because its network spawn and despawn methods
            // are the ones patched.
            if (_trialObjectType is null || !typeof(Unity.Netcode.NetworkBehaviour).IsAssignableFrom(_trialObjectType))
            {
                missing.Add(TrialObjectTypeName);
                _trialObjectType = null;
            }

            // The trigger counter is optional: a missing or incompatible type degrades the contract
            // to reveal plus completion rather than refusing it, so it is counted rather than named.
            _counterType = assembly.GetType(TriggerCounterTypeName, throwOnError: false);
            if (_counterType is null || !typeof(UnityEngine.Component).IsAssignableFrom(_counterType))
            {
                absentOptional++;
                _counterType = null;
            }
            else
            {
                var amount = _counterType.GetField(
                    "TriggeredAmount",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                _counterEntries = _counterType.GetField(
                    "InteractEntries",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                // The int type check is required because IntRef builds an int accessor.
                if (amount is null || amount.FieldType != typeof(int))
                    missing.Add("TriggerCounter.TriggeredAmount");
                else
                    _counterAmount = IntRef(amount);
                if (_counterEntries is null)
                    missing.Add("TriggerCounter.InteractEntries");
            }

            // The trial cannot function without its holder type; the counter is independent and a
            // trial that names a counter step degrades rather than stands down.
            _usable = _trialObjectType is not null;
            // Counter reads need both fields. If either is missing, GetCounter returns null and
            // TryReadCounter returns false.
            _countersUsable = _counterAmount is not null && _counterEntries is not null;
        }
        catch (Exception ex)
        {
            _usable = false;
            _countersUsable = false;
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} Resolving Wesley's trial types failed; trials stay off: {ex.Message}");
            return;
        }

        if (missing.Count > 0)
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                $"{LogPrefix} Wesley's Interior Tools is present but "
                + $"{string.Join(", ", missing)} did not resolve"
                + (_usable
                    ? " (trials run; a trial with a counter step falls back to reveal plus completion)"
                    : " (trials stay off)")
                + $". Verified against {VerifiedAgainstVersion}.");
        else if (absentOptional > 0)
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
                $"{LogPrefix} Wesley's Interior Tools {TriggerCounterTypeName} type is absent from this build"
                + $" (its Coro Pro 6 pack is in use); holders resolve through the head-child chain and"
                + $" trials run without multiplier reads, so a trial with a counter step reveals the"
                + $" extraction from the hold (difficulty 1) instead of waiting on a count.");
    }

    /// <summary>A delegate reading an int instance field, through a Harmony field reference, or by
    /// reflection when no field reference can be made.</summary>
    private static Func<object, int> IntRef(System.Reflection.FieldInfo field)
    {
        try
        {
            var reference = HarmonyLib.AccessTools.FieldRefAccess<int>(field.DeclaringType!, field.Name);
            // The lambda wraps the ref-returning accessor as a plain Func returning the value.
            return instance => reference(instance);
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogDebug(
                $"{LogPrefix} No field-ref accessor for {field.Name}; reading it by reflection: {ex.Message}");
            // The unboxing cast throws if the value is null. TryReadCounter catches that and
            // stands counters down.
            return instance => (int)field.GetValue(instance)!;
        }
    }
}
