/*
 * Reserves the measured bounds of Wesley's Interior Tools props as obstacles in
 * FixtureReservationRegistry, on the server only, so contract objects avoid them. Spawn hooks and
 * objective polls pass props to Consider, which runs Evaluate once per instance id. A Final
 * outcome marks the id in Seen; a Transient one puts it in the Pending queue, which RetryPending
 * re-evaluates on each call until the prop turns Final or hits MaxRetries. Successful reservations
 * are kept in Claims and released one at a time on despawn or all at once by ResetRunState.
 * Exceptions are caught at each entry point and only the first is logged.
 */
using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Core.Compatibility;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Reserves the footprint of Wesley's Interior Tools props, once per prop per round: the trial
/// container and each objective prop a poll spawns or keeps. The measured bounds are reserved as an
/// obstacle so contract objects are not placed on them.
///
/// A prop the scene cannot measure yet is queued and retried on later ticks; a measured prop is
/// judged once and logged.
/// </summary>
internal static class WesleyPropReservations
{
    /// <summary>
    /// The kind picks the source key prefix and the source label in Evaluate and is printed in the
    /// log line.
    /// </summary>
    private const string TrialKind = "trial";
    private const string ObjectiveKind = "objective";

    // Props below the minimum on every axis are not reserved; the horizontal cap refuses bounds
    // large enough to swallow whole rooms.
    private const float MinSideMeters = 0.05f;
    private const float MaxHorizontalSideMeters = 20f;

    // Inclusive slack past each dungeon tile's own bounds.
    private const float TileSlackMeters = 0.4f;

    // Upper bound on ticks spent re-measuring one still-unsettled prop.
    private const int MaxRetries = 40;

    /// <summary>
    /// Set by the first reported fault; nothing in this class clears it, not even ResetRunState, so
    /// later faults stay silent.
    /// </summary>
    private static bool _faultLogged;

    // Prop instance id -> its live reservation.
    private static readonly Dictionary<int, FixtureReservationHandle> Claims = new(32);
    /// <summary>
    /// Ids already given a Final outcome; Consider skips them until despawn or reset forgets them.
    /// </summary>
    private static readonly HashSet<int> Seen = new();
    /// <summary>
    /// Props still waiting to be measured; PendingIds mirrors their ids for quick lookup, and every
    /// removal updates both.
    /// </summary>
    private static readonly List<PendingProp> Pending = new(8);
    private static readonly HashSet<int> PendingIds = new();
    /// <summary>
    /// Reusable buffers for component lookups, cleared after each use so they hold no references
    /// between calls.
    /// </summary>
    private static readonly List<Component> PropScratch = new(16);
    private static readonly List<Renderer> RendererScratch = new(16);
    private static readonly List<Collider> ColliderScratch = new(16);

    /// <summary>
    /// Called when a trial container is placed; reserves the measured prop now when the scene
    /// already has the bounds, or queues a re-measure.
    /// </summary>
    internal static void OnTrialObjectSpawned(Component? marker)
    {
        // Only the server reserves; clients and null markers return at once.
        if (marker == null || !SideObjectiveNetwork.IsServer)
            return;
        try
        {
            Consider(marker.gameObject, TrialKind);
        }
        catch (System.Exception e)
        {
            ReportFault(e);
        }
    }

    /// <summary>
    /// Forgets a destroyed trial container: releases its reservation and drops its seen mark and
    /// any pending re-measure.
    /// </summary>
    internal static void OnTrialObjectDespawned(Component? marker)
    {
        // Nothing to forget when every collection is empty.
        if (marker == null || (Claims.Count == 0 && Seen.Count == 0 && Pending.Count == 0))
            return;
        try
        {
            int id = marker.gameObject.GetInstanceID();
            if (Claims.TryGetValue(id, out FixtureReservationHandle handle))
            {
                FixtureReservationRegistry.Release(handle);
                Claims.Remove(id);
            }
            Seen.Remove(id);
            // PendingIds tells whether the list needs scanning at all; the backward scan keeps
            // indices valid while removing.
            if (PendingIds.Remove(id))
            {
                for (int i = Pending.Count - 1; i >= 0; i--)
                {
                    if (Pending[i].Id == id)
                        Pending.RemoveAt(i);
                }
            }
        }
        catch (System.Exception e)
        {
            ReportFault(e);
        }
    }

    /// <summary>
    /// Called after an objective-prop poll, with the controller whose props were spawned or kept
    /// for the polled entry.
    /// </summary>
    internal static void OnObjectivePropsPolled(NetworkBehaviour? controller, string entryName)
    {
        if (controller == null || string.IsNullOrEmpty(entryName) || !SideObjectiveNetwork.IsServer)
            return;
        try
        {
            PropScratch.Clear();
            // The compat layer fills PropScratch with the props for this entry; each goes through
            // Consider, which ignores ones already seen or queued.
            WesleysInteriorToolsCompat.CollectObjectiveProps(controller, entryName, PropScratch);
            for (int i = 0; i < PropScratch.Count; i++)
            {
                var node = PropScratch[i];
                if (node != null)
                    Consider(node.gameObject, ObjectiveKind);
            }
        }
        catch (System.Exception e)
        {
            ReportFault(e);
        }
        finally
        {
            // Cleared in finally as well, so a failed poll leaves no prop references behind.
            PropScratch.Clear();
        }
    }

    /// <summary>
    /// Advances the pending queue one step.
    /// </summary>
    internal static void RetryPending()
    {
        if (Pending.Count == 0 || !SideObjectiveNetwork.IsServer)
            return;
        try
        {
            // Walked backwards because Remove shifts later entries down.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var pending = Pending[i];
                // A destroyed prop compares equal to null under Unity's rules and is dropped
                // without a log line.
                if (pending.Prop == null)
                {
                    Remove(i, pending.Id);
                    continue;
                }
                var outcome = Evaluate(pending.Prop, pending.Kind, out var result, out var bounds);
                if (outcome == Outcome.Final)
                {
                    Seen.Add(pending.Id);
                    Remove(i, pending.Id);
                    Log(pending.Prop, pending.Kind, bounds, result);
                    continue;
                }
                // Still Transient, so the attempt is counted. At MaxRetries (40) the prop is
                // marked seen and logged with its last result, e.g. "skipped:no-bounds (gave up
                // after 40 retries)".
                pending.Retries++;
                if (pending.Retries >= MaxRetries)
                {
                    Seen.Add(pending.Id);
                    Remove(i, pending.Id);
                    Log(pending.Prop, pending.Kind, bounds,
                        result + " (gave up after " + MaxRetries + " retries)");
                    continue;
                }
                // PendingProp is a struct, so the incremented copy must be written back.
                Pending[i] = pending;
            }
        }
        catch (System.Exception e)
        {
            ReportFault(e);
        }
    }

    /// <summary>
    /// Drops every reservation, seen mark, and pending re-measure.
    /// </summary>
    internal static void ResetRunState()
    {
        try
        {
            // Releases every live handle; the collections below are cleared even when a release
            // throws.
            foreach (var handle in Claims.Values)
                FixtureReservationRegistry.Release(handle);
        }
        catch (System.Exception e)
        {
            ReportFault(e);
        }
        Claims.Clear();
        Seen.Clear();
        Pending.Clear();
        PendingIds.Clear();
        PropScratch.Clear();
        RendererScratch.Clear();
        ColliderScratch.Clear();
    }

    private static void Remove(int index, int id)
    {
        Pending.RemoveAt(index);
        PendingIds.Remove(id);
    }

    private static void Consider(GameObject prop, string kind)
    {
        int id = prop.GetInstanceID();
        // A prop is judged once: ids already decided or waiting in the queue are ignored.
        if (Seen.Contains(id) || PendingIds.Contains(id))
            return;
        var outcome = Evaluate(prop, kind, out var result, out var bounds);
        if (outcome == Outcome.Final)
        {
            Seen.Add(id);
        }
        else
        {
            Pending.Add(new PendingProp { Prop = prop, Kind = kind, Id = id });
            PendingIds.Add(id);
        }
        // The first judgement is always logged, including a Transient one that goes on to the
        // queue.
        Log(prop, kind, bounds, result);
    }

    private static Outcome Evaluate(
        GameObject prop, string kind, out string result, out Bounds bounds)
    {
        // Transient results (inactive, no bounds, too small, no dungeon) may change as the scene
        // settles and are retried; Final ones are not.
        bounds = default;
        if (!prop.activeInHierarchy)
        {
            result = "skipped:inactive";
            return Outcome.Transient;
        }
        if (!TryMeasure(prop.transform, out bounds))
        {
            result = "skipped:no-bounds";
            return Outcome.Transient;
        }
        // Too small only when all three sides are under 0.05 m: a 0.01 x 2 x 3 board still passes.
        if (bounds.size.x < MinSideMeters && bounds.size.y < MinSideMeters
            && bounds.size.z < MinSideMeters)
        {
            result = "skipped:too-small";
            return Outcome.Transient;
        }
        // Only the horizontal sides are capped; a prop 25 m wide is refused for good, whatever its
        // height.
        if (bounds.size.x > MaxHorizontalSideMeters || bounds.size.z > MaxHorizontalSideMeters)
        {
            result = "skipped:too-wide";
            return Outcome.Final;
        }
        if (!TryResolveInsideFacility(bounds.center, out bool inside))
        {
            result = "skipped:no-dungeon";
            return Outcome.Transient;
        }
        // A dungeon exists but no tile holds the center, so the prop is left alone for good.
        if (!inside)
        {
            result = "skipped:outside-facility";
            return Outcome.Final;
        }

        // Example: a trial prop named "Crate(Clone)" with instance id 1234 gets the key
        // "wesley-trial:Crate#1234".
        string sourceKey = (kind == TrialKind ? "wesley-trial:" : "wesley-objective:")
            + CleanName(prop.name) + "#" + prop.GetInstanceID();
        string source = kind == TrialKind ? "wesley-trial" : "wesley-objective";
        var footprint = new FixtureFootprint(
            Vector3.forward, Vector3.back, Vector3.up,
            bounds.size, 0f, 0f, 0.5f, 1f);
        // The pivot sits at the bottom centre of the measured bounds, with no rotation.
        var pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        if (FixtureReservationRegistry.TryReserveObstacle(
            sourceKey, source, footprint, pivot, Quaternion.identity,
            out FixtureReservationHandle handle, out FixtureReservationConflict conflict))
        {
            // Keyed by instance id so despawn and reset can release it.
            Claims[prop.GetInstanceID()] = handle;
            result = "reserved";
        }
        else
        {
            // A conflict is Final too, so the prop is not retried; the registry's diagnostic
            // string goes into the log.
            result = "conflict:" + conflict.ToDiagnosticString();
        }
        return Outcome.Final;
    }

    private static void Log(GameObject prop, string kind, Bounds bounds, string result)
    {
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.Side] WESLEY_PROP_RESERVE kind=" + kind
            + " name='" + CleanName(prop.name) + "' "
            + string.Format("center=({0:0.00},{1:0.00},{2:0.00}) ",
                bounds.center.x, bounds.center.y, bounds.center.z)
            + string.Format("size=({0:0.00},{1:0.00},{2:0.00}) result={3}",
                bounds.size.x, bounds.size.y, bounds.size.z, result));
    }

    /// <summary>
    /// Unions the enabled mesh renderer bounds with the enabled non-trigger collider bounds.
    /// Renderers and colliders under a ScanNodeProperties are skipped.
    /// </summary>
    private static bool TryMeasure(Transform root, out Bounds bounds)
    {
        bool any = false;
        bounds = default;
        RendererScratch.Clear();
        // Passing false leaves inactive children out; the list is filled in place.
        root.GetComponentsInChildren(false, RendererScratch);
        for (int i = 0; i < RendererScratch.Count; i++)
        {
            var renderer = RendererScratch[i];
            if (renderer == null || !renderer.enabled)
                continue;
            // Only mesh and skinned mesh renderers count toward the footprint.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                continue;
            // GetComponentInParent also checks the renderer's own object, so a scan node on it or
            // on any ancestor excludes it.
            if (renderer.GetComponentInParent<ScanNodeProperties>() != null)
                continue;
            Encapsulate(ref bounds, ref any, renderer.bounds);
        }

        ColliderScratch.Clear();
        root.GetComponentsInChildren(false, ColliderScratch);
        for (int i = 0; i < ColliderScratch.Count; i++)
        {
            var collider = ColliderScratch[i];
            // Disabled and trigger colliders add nothing.
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            if (collider.GetComponentInParent<ScanNodeProperties>() != null)
                continue;
            Encapsulate(ref bounds, ref any, collider.bounds);
        }
        RendererScratch.Clear();
        ColliderScratch.Clear();
        // False when no renderer or collider qualified, which Evaluate treats as Transient.
        return any;
    }

    private static void Encapsulate(ref Bounds bounds, ref bool found, Bounds next)
    {
        if (found)
        {
            bounds.Encapsulate(next);
            return;
        }
        // The first found bounds replace the default instead of being merged, so the union is not
        // stretched to take in the zero-size box at the world origin.
        bounds = next;
        found = true;
    }

    /// <summary>
    /// Tests the position against the current dungeon's tile bounds. Returns false when no
    /// generated dungeon is available.
    /// </summary>
    private static bool TryResolveInsideFacility(Vector3 position, out bool inside)
    {
        inside = false;
        var roundManager = RoundManager.Instance;
        var runtime = roundManager != null ? roundManager.dungeonGenerator : null;
        var current = runtime != null && runtime.Generator != null
            ? runtime.Generator.CurrentDungeon : null;
        var tiles = current != null ? current.AllTiles : null;
        // No generated dungeon or no tiles gives false, which Evaluate reports as the Transient
        // no-dungeon result.
        if (tiles == null || tiles.Count == 0)
            return false;

        for (int i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            if (tile == null)
                continue;
            var tileBounds = tile.Bounds;
            // Inclusive test on all three axes, widened by 0.4 m: a tile spanning x 0 to 10
            // accepts 10.4 but not 10.5.
            if (position.x >= tileBounds.min.x - TileSlackMeters
                && position.x <= tileBounds.max.x + TileSlackMeters
                && position.z >= tileBounds.min.z - TileSlackMeters
                && position.z <= tileBounds.max.z + TileSlackMeters
                && position.y >= tileBounds.min.y - TileSlackMeters
                && position.y <= tileBounds.max.y + TileSlackMeters)
            {
                inside = true;
                return true;
            }
        }
        // Dungeon found but no tile contains the point: resolved, with inside still false.
        return true;
    }

    private static string CleanName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return "unnamed";
        // Unity appends "(Clone)" to instantiated copies; "Crate(Clone)" logs as "Crate".
        return name!.EndsWith("(Clone)", System.StringComparison.Ordinal)
            ? name.Substring(0, name.Length - "(Clone)".Length)
            : name;
    }

    private static void ReportFault(System.Exception e)
    {
        if (_faultLogged)
            return;
        _faultLogged = true;
        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Side] Reserving Wesley's props failed; contract objects may sit on them this session: {e}");
    }

    /// <summary>
    /// Final means the prop is never evaluated again; Transient means it waits for RetryPending.
    /// </summary>
    private enum Outcome
    {
        Final,
        Transient
    }

    private struct PendingProp
    {
        internal GameObject? Prop;
        internal string Kind;
        internal int Id;
        /// <summary>
        /// Counts RetryPending passes that stayed Transient.
        /// </summary>
        internal int Retries;
    }
}
