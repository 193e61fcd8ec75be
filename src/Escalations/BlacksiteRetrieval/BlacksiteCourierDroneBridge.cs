/*
 * Static front for the single shared BlacksiteCourierDroneLink. Every query first attempts a lazy,
 * throttled bind through Resolve, then forwards to the link with Time.frameCount so the link can
 * cache answers per frame. Bind attempts are timed on Time.realtimeSinceStartup and search the
 * current AppDomain's assemblies.
 */
using System.Reflection;
using TelviVia.Core.Compat;
using TelviVia.Bootstrap;
using UnityEngine;
using ZENRIRIXCore.Interop;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Thin static adapter over <see cref="BlacksiteCourierDroneLink"/>: supplies the concrete pack
/// presence probe, the log sinks and the engine clock, and re-exports the link surface unchanged.
/// </summary>
internal static class BlacksiteCourierDroneBridge
{
    private static readonly BlacksiteCourierDroneLink Link =
        new(LogInfo, LogWarning);

    private static readonly System.Func<bool> PackPresent = IsPackPresent;

    private static readonly System.Func<Assembly[]> LoadedAssemblies =
        System.AppDomain.CurrentDomain.GetAssemblies;

    private static bool IsPackPresent()
    {
        // The pack counts as present if the compat layer reports it loaded or the plugin id is
        // found.
        return ZENRIRIXUpgradesCompat.IsLoaded
               || PluginPresence.IsLoaded("com.zenririx.upgrades", ContractsBootstrap.Log);
    }

    /// <summary>
    /// With no bootstrap log the line is dropped.
    /// </summary>
    private static void LogInfo(string line) => ContractsBootstrap.Log?.LogInfo(line);

    private static void LogWarning(string line) => ContractsBootstrap.Log?.LogWarning(line);

    internal static bool IsPermanentlyInert => Link.IsPermanentlyInert;

    /// <summary>
    /// Queries the courier drone; answers <c>false</c> while the pack's API is not bound.
    /// </summary>
    internal static bool TryGetDrone(out Vector3 position, out bool inside, out int health, out int maxHealth)
    {
        _ = Resolve();
        return Link.TryGetDrone(Time.frameCount, out position, out inside, out health, out maxHealth);
    }

    internal static bool IsTargetable()
    {
        _ = Resolve();
        return Link.IsTargetable(Time.frameCount);
    }

    internal static Transform HitboxOrNull()
    {
        _ = Resolve();
        return Link.HitboxOrNull(Time.frameCount);
    }

    internal static bool TryGetAimPoint(out Vector3 aimPoint)
    {
        // Prefers the hitbox transform's position and falls back to the drone position from
        // TryGetDrone, which is zeroed whenever no drone is found.
        Transform hitbox = HitboxOrNull();
        if (hitbox != null)
        {
            aimPoint = hitbox.position;
            return true;
        }

        return TryGetDrone(out aimPoint, out _, out _, out _);
    }

    internal static bool TryDamage(int damage, EnemyAI source)
    {
        _ = Resolve();
        return Link.TryDamage(damage, source);
    }

    internal static bool HasRecentlyAttacked(EnemyAI enemy)
    {
        _ = Resolve();
        return Link.HasRecentlyAttacked(enemy);
    }

    private static bool Resolve()
    {
        // Short-circuits once bound and stops trying once the link is inert; otherwise the link
        // decides whether an attempt is due.
        return Link.IsBound
               || (!Link.IsPermanentlyInert
                   && Link.Resolve(Time.realtimeSinceStartup, PackPresent, LoadedAssemblies));
    }
}
