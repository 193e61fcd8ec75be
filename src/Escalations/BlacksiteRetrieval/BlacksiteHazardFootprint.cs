/*
 * Models a hazard as a footprint and answers three questions about it: whether it is still live,
 * whether a point lies inside it, and whether a straight route crosses it. A footprint is a
 * horizontal disc around a monster, hive or coil, a slime's tentacle reach, or the rising flood
 * plane. The For* factories build footprints, taking kind and radius from the monster capability
 * row unless a slime radius is passed. Each query re-reads the source object's current position
 * rather than trusting the stored centre. BlacksiteHazardPolicy holds the shared distances and the
 * flood depth rules, and BlacksiteHelmetLightPolicy decides when the helmet light is on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

// Shared footprint of a monster hazard or of the flood plane.
internal readonly struct BlacksiteHazardFootprint
{
    /// <summary>
    /// The object whose state decides liveness and position: the slime itself, the hive object for
    /// bees, the coil, or the TimeOfDay for water.
    /// </summary>
    internal UnityEngine.Object Source { get; }
    /// <summary>
    /// The monster whose alive and hostility state gates the disc kinds; null for water.
    /// </summary>
    internal EnemyAI Owner { get; }
    internal BlacksiteHazardFootprintKind Kind { get; }
    internal Vector3 Centre { get; }
    /// <summary>
    /// Horizontal radius for disc kinds; zero for water, which is tested by depth instead.
    /// </summary>
    internal float Radius { get; }

    internal BlacksiteHazardFootprint(UnityEngine.Object source, EnemyAI owner,
        BlacksiteHazardFootprintKind kind, Vector3 centre, float radius)
    {
        Source = source; Owner = owner; Kind = kind; Centre = centre; Radius = radius;
    }

    /// <summary>
    /// A default footprint has a null Source and so never has a value; the factories return default
    /// whenever they cannot build one.
    /// </summary>
    internal bool HasValue => Kind != BlacksiteHazardFootprintKind.None && Source != null;
    internal BlobAI Slime => Source as BlobAI;

    /// <summary>
    /// Re-evaluated on each read. A slime must still be Dangerous, and water needs the weather
    /// still Flooded. Any other kind needs a living owner that BlacksiteKiwiThreatState does not
    /// mark hostile, plus a hive lying free (not held or pocketed) or a coil whose row has Gaze set
    /// and which CoilStopping reports.
    /// </summary>
    internal bool Live => Kind switch
    {
        BlacksiteHazardFootprintKind.Slime => Slime is { } s && s != null &&
            s.isActiveAndEnabled && !s.isEnemyDead && Dangerous(s),
        BlacksiteHazardFootprintKind.Water => Source is TimeOfDay t && t != null && t.currentLevelWeather is LevelWeatherType.Flooded,
        _ => HasValue && Owner != null && Owner.isActiveAndEnabled && !Owner.isEnemyDead &&
             !BlacksiteKiwiThreatState.IsHostile(Owner) &&
             (Kind != BlacksiteHazardFootprintKind.Hive || Source is GrabbableObject { isHeld: false, isHeldByEnemy: false, isPocketed: false }) &&
             (Kind != BlacksiteHazardFootprintKind.Coil || (Owner is SpringManAI coil && BlacksiteMonsterCapabilities.For(coil).Gaze && BlacksiteVanillaMonsters.CoilStopping(coil)))
    };

    // Read from whichever object actually carries the hazard, falling back to the stored centre.
    internal Vector3 CurrentCentre => Kind switch
    {
        BlacksiteHazardFootprintKind.Slime => Slime != null ? Slime.serverPosition : Centre,
        BlacksiteHazardFootprintKind.Water => Source is TimeOfDay t && t != null ? new Vector3(0f, FloodPlane(t), 0f) : Centre,
        _ => Source is Component component && component != null ? component.transform.position : Centre,
    };

    /// <summary>
    /// Slime uses the tentacle test in Near. Water counts a point as inside when it lies deeper
    /// below the plane than wading depth minus margin: plane 10, margin 0.35 and point y 9.9 give
    /// 0.1 &gt; 0, so it counts. Discs need the point within DiscFootprintHeight vertically and
    /// within radius plus margin horizontally.
    /// </summary>
    internal bool Contains(Vector3 point, float margin) => Kind switch
    {
        BlacksiteHazardFootprintKind.Slime => Near(Slime, point, margin),
        BlacksiteHazardFootprintKind.Water => HasValue && CurrentCentre.y - point.y > BlacksiteHazardPolicy.FloodWadeDepth - margin,
        _ => HasValue && Mathf.Abs(point.y - CurrentCentre.y) <= BlacksiteHazardPolicy.DiscFootprintHeight &&
             Vector3.ProjectOnPlane(point - CurrentCentre, Vector3.up).magnitude <= Radius + margin,
    };

    /// <summary>
    /// True if any sampled point of the straight segment lies inside the footprint, using the same
    /// margin as Contains.
    /// </summary>
    internal bool Crosses(Vector3 from, Vector3 to, float margin)
    {
        if (!HasValue)
        {
            return false;
        }

        Vector3 centre = CurrentCentre;
        // Closest approach of the flattened segment to the centre; only a near pass is sampled.
        Vector3 relative = Vector3.ProjectOnPlane(from - centre, Vector3.up);
        Vector3 along = Vector3.ProjectOnPlane(to - from, Vector3.up);
        // Segment parameter of the closest approach, clamped to the segment; a near-zero-length
        // move uses its start. Example: an offset from the centre of (-3,0,1) with along (6,0,0)
        // gives t 0.5 and a closest point 1 m from the centre.
        float t = along.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(-Vector3.Dot(relative, along) / along.sqrMagnitude);
        // A pass further than radius plus margin is refused before any sampling. Water is a plane
        // rather than a disc, so a Water route is always sampled.
        if (Kind != BlacksiteHazardFootprintKind.Water &&
            (relative + along * t).sqrMagnitude >= (Radius + margin) * (Radius + margin))
        {
            return false;
        }

        // One interval per RouteSampleMetres, rounded up over the full 3D length. A 2.1 m move
        // gives 5 intervals and 6 points including both ends, and a zero-length move checks only
        // its start.
        int samples = Mathf.CeilToInt(Vector3.Distance(from, to) / BlacksiteHazardPolicy.RouteSampleMetres);
        for (int sample = 0; sample <= samples; sample++)
        {
            Vector3 point = samples == 0 ? from : Vector3.Lerp(from, to, (float)sample / samples);
            if (Contains(point, margin))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the slime factory overrides the row radius; a null blob yields a valueless footprint.
    /// </summary>
    internal static BlacksiteHazardFootprint ForSlime(BlobAI blob, float radius) => blob != null ?
        FromRow(blob, blob, blob.serverPosition, radius) : default;

    /// <summary>
    /// The owner is the bee monster, but the footprint sits on, and follows, the hive object.
    /// </summary>
    internal static BlacksiteHazardFootprint ForHive(RedLocustBees bees) =>
        bees != null && bees.hive != null ? FromRow(bees, bees.hive, bees.hive.transform.position) : default;

    internal static BlacksiteHazardFootprint ForCoil(SpringManAI coil) => coil != null ?
        FromRow(coil, coil, coil.transform.position) : default;

    // A negative radius takes the monster row's own footprint radius.
    private static BlacksiteHazardFootprint FromRow(EnemyAI owner, UnityEngine.Object source, Vector3 centre, float radius = -1f)
    {
        // A monster whose capability row declares no footprint kind gets a default footprint.
        BlacksiteMonsterCapability row = BlacksiteMonsterCapabilities.For(owner);
        return row.Footprint != BlacksiteHazardFootprintKind.None ?
            new BlacksiteHazardFootprint(source, owner, row.Footprint, centre,
                radius < 0f ? row.FootprintRadius : radius) : default;
    }

    // A live, vented, unstunned slime is dangerous unless it is tamed and not angered.
    internal static bool Dangerous(BlobAI blob) =>
        blob != null && blob.isActiveAndEnabled && !blob.isEnemyDead && blob.ventAnimationFinished &&
        blob.stunNormalizedTimer < 0f &&
        (!((float)Tamed.GetValue(blob) > 0f) || !((float)Angered.GetValue(blob) <= 0f));

    // Tentacle bones projected along their raycast axes; a point counts only when it is
    // within reach, inside the height band and not behind geometry.
    internal static bool Near(BlobAI blob, Vector3 point, float margin)
    {
        // Needs a dangerous slime and all three rig references; otherwise nothing is near it.
        if (!Dangerous(blob) || blob.SlimeBones == null || blob.SlimeRaycastTargets == null || blob.centerPoint == null)
        {
            return false;
        }

        Vector3 centre = blob.serverPosition;
        // Walks bones and raycast targets in pairs, stopping at the shorter array.
        for (int bone = 0; bone < blob.SlimeBones.Length && bone < blob.SlimeRaycastTargets.Length; bone++)
        {
            if (blob.SlimeBones[bone] == null || blob.SlimeRaycastTargets[bone] == null)
            {
                continue;
            }

            // The axis points from the rig's centre point towards the bone's raycast target, but
            // is anchored at the server position.
            Vector3 axis = (blob.SlimeRaycastTargets[bone].position - blob.centerPoint.position).normalized;
            // Reach is the bone's distance from the centre less 1.55 m, never negative, and the
            // point is projected onto the axis and clamped into that reach. Example: a bone 4 m
            // out gives reach 2.45. A point 3 m along and 0.5 m aside then maps to the 2.45 m
            // mark, about 0.74 m away, inside the 1.05 m limit for a 0.35 margin.
            float reach = Mathf.Max(0f, Vector3.Distance(centre, blob.SlimeBones[bone].position) - 1.55f);
            Vector3 closest = centre + axis * Mathf.Clamp(Vector3.Dot(point - centre, axis), 0f, reach);
            if (Mathf.Abs(point.y - closest.y) > 1.2f ||
                Vector3.Distance(point, closest) > BlacksiteHazardPolicy.RayRadius + margin)
            {
                continue;
            }

            // The mask comes from StartOfRound when it exists, otherwise from a fixed fallback.
            // Both ends are raised 0.35 m and triggers are ignored.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 2312;
            // The first bone with a clear line decides; a point blocked from every bone in reach
            // is not near.
            if (!Physics.Linecast(point + Vector3.up * 0.35f, closest + Vector3.up * 0.35f, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Water exists only while the level weather is Flooded; the centre carries only the plane
    /// height, in y.
    /// </summary>
    internal static BlacksiteHazardFootprint ForFlood(TimeOfDay time) => time != null && time.currentLevelWeather == LevelWeatherType.Flooded ?
        new BlacksiteHazardFootprint(time, null, BlacksiteHazardFootprintKind.Water,
            new Vector3(0f, FloodPlane(time), 0f), 0f) : default;

    /// <summary>
    /// TimeOfDay's two weather variables serve as base level and rise rate.
    /// </summary>
    private static float FloodPlane(TimeOfDay time) =>
        BlacksiteHazardPolicy.FloodPlaneHeight(time.currentWeatherVariable, time.currentWeatherVariable2, time.globalTime);

    /// <summary>
    /// Private slime timers read by reflection; Dangerous unboxes them as float.
    /// </summary>
    private static readonly FieldInfo Tamed = AccessTools.Field(typeof(BlobAI), "tamedTimer");
    private static readonly FieldInfo Angered = AccessTools.Field(typeof(BlobAI), "angeredTimer");
}

/// <summary>
/// Shared tuning distances and the flood depth rules used by the footprints and their callers.
/// </summary>
internal static class BlacksiteHazardPolicy
{
    /// <summary>
    /// Lateral distance from a tentacle axis that Near accepts, before margin.
    /// </summary>
    internal const float RayRadius = 0.7f;
    internal const float MinimumWarningRadius = 3.2f;
    internal const float SlimeFootprintRadius = 4.65f;
    internal const float DetourClearance = 0.75f;
    internal const float FootprintMargin = 0.35f;
    internal const float RouteSampleMetres = 0.5f;
    internal const float FootprintBand = 1.45f;
    internal const float MaxProposalRange = 40f;
    internal const float EggFootprintRadius = 4.45f;
    /// <summary>
    /// Vertical half-height of a disc footprint, measured from its current centre.
    /// </summary>
    internal const float DiscFootprintHeight = 2.65f;
    internal const float HostileLatchSeconds = 12f;
    internal const float HiveFootprintRadius = 3f;
    internal const float CoilFootprintRadius = 2.5f;

    /// <summary>
    /// Never smaller than the egg radius and never negative: a protect radius of 3 gives 4.45, and
    /// 6 gives 6.
    /// </summary>
    internal static float NestFootprintRadius(float protectNestRadius) =>
        Math.Max(Math.Max(0f, protectNestRadius), EggFootprintRadius);

    // Flood water rises from its base level with the day's progress, capped at 100 steps.
    internal static float FloodPlaneHeight(float baseLevel, float riseRate, float globalTime) =>
        baseLevel + Math.Min(100f, Math.Max(0f, globalTime / 1080f)) * riseRate;

    // A route is refused when its destination is refused, or when it drops deeper below the
    // plane than either the wading depth or the depth it already starts at.
    internal const float FloodWadeDepth = 0.35f;
    /// <summary>
    /// Example: plane 10, a dry start at 10.2 and a lowest point at 9.5 drop 0.5 m, beyond the 0.35
    /// m wading depth, so the route is refused. A start already 0.6 m deep allows dips down to that
    /// same depth.
    /// </summary>
    internal static bool FloodRefusesRoute(float plane, float startY, float destinationY, float lowestY)
    {
        if (FloodRefusesDestination(plane, startY, destinationY))
        {
            return true;
        }
        float drop = plane - Math.Min(lowestY, destinationY);
        return drop > Math.Max(FloodWadeDepth, plane - startY);
    }

    /// <summary>
    /// Refused only when the destination is deeper than wading depth and at least as deep as the
    /// start, so a move into shallower water is never refused here. Example: plane 10 and start 9.5
    /// refuse destination 9.4 (0.6 against 0.5) but allow 9.6.
    /// </summary>
    internal static bool FloodRefusesDestination(float plane, float startY, float destinationY)
    {
        float immersion = plane - destinationY;
        return immersion > FloodWadeDepth && immersion >= plane - startY;
    }
}

/// <summary>
/// Helmet light switching; the power factor is the constant FullPower whatever the role or
/// location.
/// </summary>
internal static class BlacksiteHelmetLightPolicy
{
    internal const float FullPower = 2f;
    internal const float RangeMultiplier = 1.5f;

    internal static float GetPowerFactor(BlacksiteSoldierTacticalRole role, bool outside) => FullPower;

    // Indoors or without daylight the light is on; outside in daylight it follows the day
    // fraction with hysteresis.
    internal static bool Enabled(bool alive, bool outside, bool hasDaylight, float dayFraction, bool wasOn)
    {
        if (!alive)
        {
            return false;
        }

        // Hysteresis: a light already on stays on down to 0.62, while one that is off needs 0.65,
        // so a fraction of 0.63 keeps either state.
        return !outside || !hasDaylight || dayFraction >= (wasOn ? 0.62f : 0.65f);
    }
}
