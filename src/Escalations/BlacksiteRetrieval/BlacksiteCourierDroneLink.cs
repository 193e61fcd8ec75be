/*
 * Binds the upgrades pack's courier-drone API by reflection and wraps each bound method, so a
 * missing pack, a wrong signature or a throwing call degrades to "no drone" instead of an
 * exception. Resolve must succeed before queries reach the API; until then they return their
 * current fields, which start at defaults. Once bound, TryGetDrone, IsTargetable and HitboxOrNull
 * keep snapshots keyed by frame number, TryDamage invalidates all three, and HasRecentlyAttacked
 * is called uncached. A failed presence check or bind makes the resolver inert, which clears the
 * bindings through its callback.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Optional soft reference to the upgrades pack's courier drone query API. Every member is bound
/// by name, parameter types and return type, and a surface that is not there simply leaves the
/// drone hidden. Queries are cached per Time.frameCount, so each query calls the API at most once
/// per frame.
/// </summary>
internal sealed class BlacksiteCourierDroneLink
{
    internal const string ApiTypeFullName = "ZENRIRIXUpgrades.Patches.CourierDroneApi";
    internal const string CandidateAssemblyName = "ZENRIRIXUpgrades";
    internal const int SupportedProtocolVersion = 1;
    internal const float ResolveRetryIntervalSeconds = 2f;
    internal const int MaximumResolveAttempts = 15;

    private readonly BlacksiteSoftBridgeResolver _resolver;

    // Bound delegates; null until bound.
    private BlacksiteCourierDroneQuery _tryGetDrone;
    private Func<bool> _isTargetable;
    private Func<int, EnemyAI, bool> _tryDamage;
    private Func<Transform> _hitboxOrNull;
    private Func<EnemyAI, bool> _hasRecentlyAttacked;
    private bool _bound;
    /// <summary>
    /// One flag for all members: after the first thrown call, later failures from any member go
    /// unlogged.
    /// </summary>
    private bool _callFailureLogged;

    // Per-frame query snapshot.
    private int _droneFrame = int.MinValue;
    private bool _droneFound;
    private Vector3 _dronePosition;
    private bool _droneInside;
    private int _droneHealth;
    private int _droneMaxHealth;
    /// <summary>
    /// As with the drone frame, int.MinValue means no snapshot yet, so the first bound query in any
    /// real frame calls the API.
    /// </summary>
    private int _targetableFrame = int.MinValue;
    private bool _targetable;
    private int _hitboxFrame = int.MinValue;
    private Transform _hitbox;

    internal BlacksiteCourierDroneLink(Action<string> info, Action<string> warning)
    {
        // The resolver is handed the retry interval, attempt budget and log sinks, and owns the
        // inert state; ClearBindings runs as its onInert callback.
        _resolver = new BlacksiteSoftBridgeResolver(
            ApiTypeFullName,
            new[] { CandidateAssemblyName },
            nameEveryMatch: false,
            loadedVerb: "is loaded",
            protocol: SupportedProtocolVersion,
            retrySeconds: ResolveRetryIntervalSeconds,
            maximumAttempts: MaximumResolveAttempts,
            feature: "Courier drone targeting",
            absent: CandidateAssemblyName + " is not loaded",
            budgetSpent: CandidateAssemblyName +
                                    " did not load within " +
                                    MaximumResolveAttempts +
                                    " throttled lookups",
            info: info,
            warning: warning,
            onInert: ClearBindings);
    }

    internal bool IsBound => _bound;

    internal bool IsPermanentlyInert => _resolver.IsInert;

    // Lookups are throttled by the resolver; a missing pack or API surface makes the link inert.
    internal bool Resolve(float now, Func<bool> packPresent, Func<Assembly[]> loadedAssemblies)
    {
        if (_bound) return true;
        if (_resolver.IsInert || !_resolver.Due(now)) return false;

        bool present;
        try
        {
            // Presence is asked only once a lookup is due; a throw or a negative answer makes the
            // link inert, after which Resolve returns false on entry.
            present = packPresent();
        }
        catch (Exception e)
        {
            _resolver.GoInert("asking whether ZENRIRIX Upgrades is loaded threw " + e.GetType().Name);
            return false;
        }

        if (!present)
        {
            _resolver.GoInert("ZENRIRIX Upgrades is not loaded");
            return false;
        }

        System.Type apiType = _resolver.Find(loadedAssemblies);
        // An unfound type does not make the link inert here; whether a later lookup happens is
        // left to the resolver.
        if (apiType == null) return false;

        // A type found with a wrong or incomplete surface is final: the link goes inert, naming
        // the first missing member or the thrown exception type.
        if (!TryBind(apiType, out string missing))
        {
            _resolver.GoInert("CourierDroneApi has no '" + missing + "' with the expected signature");
            return false;
        }

        _bound = true;
        _resolver.Info("ZENRIRIX Upgrades courier drone bound (" + apiType.Assembly.GetName().Name +
                       "); Blacksite soldiers can see, shoot and destroy it.");
        return true;
    }

    /// <summary>
    /// The drone's snapshot for this frame; answers <c>false</c> while unbound or when no drone is found.
    /// </summary>
    internal bool TryGetDrone(int frame, out Vector3 position, out bool inside, out int health, out int maxHealth)
    {
        // The API is called only when bound and the frame differs from the cached one; otherwise
        // the out values come from the last snapshot, which holds defaults before the first bound
        // call.
        if (_bound && frame != _droneFrame)
        {
            _droneFrame = frame;
            try
            {
                _droneFound = _tryGetDrone(out _dronePosition, out _droneInside, out _droneHealth, out _droneMaxHealth);
            }
            catch (Exception e)
            {
                _droneFound = false;
                ReportCallFailure(nameof(TryGetDrone), e);
            }

            if (!_droneFound) ClearDroneSnapshot();
        }

        position = _dronePosition;
        inside = _droneInside;
        health = _droneHealth;
        maxHealth = _droneMaxHealth;
        return _droneFound;
    }

    internal bool IsTargetable(int frame)
    {
        // Same per-frame rule as TryGetDrone; a throw caches false, and HitboxOrNull likewise
        // caches null, for the rest of that frame.
        if (_bound && frame != _targetableFrame)
        {
            _targetableFrame = frame;
            try
            {
                _targetable = _isTargetable();
            }
            catch (Exception e)
            {
                _targetable = false;
                ReportCallFailure(nameof(IsTargetable), e);
            }
        }

        return _targetable;
    }

    internal Transform HitboxOrNull(int frame)
    {
        if (_bound && frame != _hitboxFrame)
        {
            _hitboxFrame = frame;
            try
            {
                _hitbox = _hitboxOrNull();
            }
            catch (Exception e)
            {
                _hitbox = null;
                ReportCallFailure(nameof(HitboxOrNull), e);
            }
        }

        return _hitbox;
    }

    internal bool TryDamage(int damage, EnemyAI source)
    {
        if (!_bound) return false;

        bool applied;
        try
        {
            applied = _tryDamage(damage, source);
        }
        catch (Exception e)
        {
            applied = false; // a thrown call reports "not applied" rather than crashing the hook.
            ReportCallFailure(nameof(TryDamage), e);
        }

        // Damage can change the drone's health, targetability or hitbox, so all three snapshots
        // are reset and the next query, even in the same frame, calls the API again.
        _droneFrame = _targetableFrame = _hitboxFrame = int.MinValue;
        return applied;
    }

    internal bool HasRecentlyAttacked(EnemyAI enemy)
    {
        if (!_bound) return false;

        try
        {
            // Not cached per frame: each call reaches the API.
            return _hasRecentlyAttacked(enemy);
        }
        catch (Exception e)
        {
            ReportCallFailure(nameof(HasRecentlyAttacked), e);
            return false; // fail-safe: no targeting bonus.
        }
    }

    private bool TryBind(System.Type apiType, out string missing)
    {
        missing = null;
        try
        {
            // Bind returns null for a missing or mismatched method. The catch covers reflection
            // itself throwing, for example on an ambiguous match, and reports the exception type
            // name as the missing item.
            _tryGetDrone = Bind<BlacksiteCourierDroneQuery>(
                apiType,
                nameof(TryGetDrone),
                typeof(Vector3).MakeByRefType(),
                typeof(bool).MakeByRefType(),
                typeof(int).MakeByRefType(),
                typeof(int).MakeByRefType());
            _isTargetable = Bind<Func<bool>>(apiType, nameof(IsTargetable));
            _tryDamage = Bind<Func<int, EnemyAI, bool>>(apiType, nameof(TryDamage), typeof(int), typeof(EnemyAI));
            _hitboxOrNull = Bind<Func<Transform>>(apiType, nameof(HitboxOrNull));
            _hasRecentlyAttacked = Bind<Func<EnemyAI, bool>>(apiType, nameof(HasRecentlyAttacked), typeof(EnemyAI));
        }
        catch (Exception e)
        {
            missing = e.GetType().Name;
            ClearBindings();
            return false;
        }

        // Checks the delegates in binding order and names the first null one; any gap clears all
        // of them, so the link is never partly bound.
        missing = _tryGetDrone == null ? nameof(TryGetDrone)
            : _isTargetable == null ? nameof(IsTargetable)
            : _tryDamage == null ? nameof(TryDamage)
            : _hitboxOrNull == null ? nameof(HitboxOrNull)
            : _hasRecentlyAttacked == null ? nameof(HasRecentlyAttacked)
            : null;
        if (missing == null) return true;

        ClearBindings();
        return false;
    }

    // A method with the expected signature, or null: a mismatching assembly binds nothing rather
    // than throwing.
    private static T Bind<T>(System.Type apiType, string name, params System.Type[] parameters)
        where T : Delegate
    {
        // ExactBinding with the given parameter types requires exactly that list, including by-ref
        // types for out parameters. The return type is then compared with the delegate's Invoke
        // return type, and CreateDelegate with throwOnBindFailure false yields null rather than
        // throwing.
        MethodInfo method = apiType.GetMethod(name,
            BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
            null, parameters, null);
        if (method == null || method.ReturnType != typeof(T).GetMethod("Invoke").ReturnType) return null;

        return Delegate.CreateDelegate(typeof(T), method, false) as T;
    }

    private void ClearBindings()
    {
        // Nulls every delegate; called after a failed bind and as the resolver's onInert callback.
        _tryGetDrone = null;
        _isTargetable = null;
        _tryDamage = null;
        _hitboxOrNull = null;
        _hasRecentlyAttacked = null;
    }

    // A frame snapshot that cannot be refreshed must not linger into targeting or delivery.
    private void ClearDroneSnapshot()
    {
        _dronePosition = default;
        _droneInside = false;
        _droneHealth = 0;
        _droneMaxHealth = 0;
    }

    private void ReportCallFailure(string member, Exception e)
    {
        if (_callFailureLogged) return;
        _callFailureLogged = true;
        _resolver.Warning("CourierDroneApi." + member + " threw: " + e + ". Logged once.");
    }
}
