using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.ObjectiveHints;

/// <summary>
/// Plain-logic state model of the first-sight outline's one-shot-per-item rule: every objective
/// item may earn the first-sight outline at most once per run, however many times you look away.
/// </summary>
internal sealed class FirstSightOutlinePolicy
{
    /// <summary>
    /// Full outline length; only HoldSeconds is passed to the outline request here.
    /// </summary>
    internal const float DurationSeconds = 2f;

    // Holds just shy of the full 2s duration.
    internal const float HoldSeconds = 1.7667f;

    internal static bool Enabled(bool masterEnabled, bool outlineEnabled)
    {
        return masterEnabled && outlineEnabled;
    }

    /// <summary>
    /// True when a first-sight flourish should fire for the target. Each target fires
    /// at most once per run, whether or not it was enabled when first seen.
    /// </summary>
    internal bool TryConsume(int targetId, bool enabled, bool pityActive)
    {
        // The id is recorded before the enabled check, so a sighting while disabled or during pity
        // still spends the item's one chance.
        if (!_seenTargets.Add(targetId)) return false;
        return enabled && !pityActive;
    }

    internal void Reset()
    {
        _seenTargets.Clear();
    }

    private readonly HashSet<int> _seenTargets = new HashSet<int>();
}

/// <summary>
/// Shared run-wide state: one policy instance for every camera, cleared only by ResetRunState.
/// </summary>
internal static class FirstSightOutlineRuntime
{
    private static readonly FirstSightOutlinePolicy Policy = new FirstSightOutlinePolicy();

    internal static void TryShow(Component target, Camera camera, bool pityActive)
    {
        if (target == null || !target.gameObject.activeInHierarchy) return;
        GrabbableObject item = target.GetComponentInParent<GrabbableObject>();
        // Keys on the root grabbable item when there is one, so looking at any child part counts
        // as seeing the same item.
        int targetId = (item != null ? item.gameObject : target.gameObject).GetInstanceID();
        bool enabled = FirstSightOutlinePolicy.Enabled(
            ContractsBootstrap.ObjectiveHintsEnabled != null && ContractsBootstrap.ObjectiveHintsEnabled.Value,
            ContractsBootstrap.ObjectiveFirstSightOutlineEnabled != null && ContractsBootstrap.ObjectiveFirstSightOutlineEnabled.Value) &&
            camera != null && camera.enabled;
        // A disabled or missing camera still consumes the first sight, because enabled goes into
        // TryConsume rather than returning early.
        if (!Policy.TryConsume(targetId, enabled, pityActive)) return;

        // An un-outlineable target shows nothing; that is only logged.
        float now = Time.unscaledTime;
        if (!ObjectiveHintOutlines.Request(ObjectiveOutlineOwner.FirstSight, camera, target, now, now + FirstSightOutlinePolicy.HoldSeconds))
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Hints] First-sight outline: nothing outlined on '" + target.name + "' (no eligible renderer, or no outline shaders); nothing shown.");
        }
    }

    /// <summary>Hide as soon as the watching camera leaves, so the outline never outlives what the viewer can see.</summary>
    internal static void Tick(Camera camera, bool enabled)
    {
        // Returns early when nothing is showing, so the per-frame call costs one check while idle.
        if (!ObjectiveHintOutlines.IsShowing(ObjectiveOutlineOwner.FirstSight)) return;
        if (!enabled || camera == null || !camera.enabled || !ObjectiveHintOutlines.IsOnCamera(camera))
            ObjectiveHintOutlines.Clear(ObjectiveOutlineOwner.FirstSight);
    }

    internal static void CancelTargets(List<Component> windowTargets, float now)
    {
        ObjectiveHintOutlines.ReleaseRelated(ObjectiveOutlineOwner.FirstSight, windowTargets, now);
    }

    internal static void ResetRunState()
    {
        ObjectiveHintOutlines.Clear(ObjectiveOutlineOwner.FirstSight);
        // Clears the outline before forgetting seen ids, so nothing from the old run stays on
        // screen when items become eligible again.
        Policy.Reset();
    }
}
