using System.Collections.Generic;
using UnityEngine;
using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared;

// Tracks the HUD groups and objects the round end report suppresses through
// the shared registry. Releasing a still-hidden group starts a fade-in, so
// this tracks groups whose fade is in progress and lets the caller settle
// them explicitly through ForceRestore.
internal sealed class ContractReportHudHold
{
    /// <summary>
    /// The registry keys claims by owner, so this hold releases only what it suppressed itself.
    /// </summary>
    private const string Owner = "round-end-report";

    private readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
    private readonly List<GameObject> _objects = new List<GameObject>();
    private readonly List<CanvasGroup> _fadingIn = new List<CanvasGroup>();
    private bool _enabled = true;

    internal int GroupCount => _groups.Count;
    internal int ObjectCount => _objects.Count;
    internal bool HasClaims => _groups.Count > 0 || _objects.Count > 0;

    internal bool HasFadesIn
    {
        get
        {
            for (var i = 0; i < _fadingIn.Count; i++)
                if (HudSuppressionRegistry.IsFadingIn(_fadingIn[i])) return true;
            return false;
        }
    }

    internal bool SetEnabled(bool enabled, float fadeSeconds)
    {
        // Drop fades that already finished.
        for (var i = _fadingIn.Count - 1; i >= 0; i--)
            if (!HudSuppressionRegistry.IsFadingIn(_fadingIn[i])) _fadingIn.RemoveAt(i);
        _enabled = enabled;
        // Disabling lets go of everything held, fading it back in over fadeSeconds.
        if (!enabled && HasClaims) ReleaseAll(fadeSeconds);
        return enabled;
    }

    internal void ClaimGroup(CanvasGroup group, HUDElement element, float fadeSeconds)
    {
        // While disabled, new claims are ignored rather than queued.
        if (!_enabled || group == null) return;
        if (!_groups.Contains(group))
            _groups.Add(group);
        else if (group.alpha <= 0f && !group.interactable && !group.blocksRaycasts && (element == null || element.targetAlpha <= 0f))
            return; // Already hidden and nothing fought it back.
        HudSuppressionRegistry.Suppress(group, Owner, element, fadeSeconds);
    }

    internal void ClaimObject(GameObject obj)
    {
        if (!_enabled || obj == null) return;
        if (!_objects.Contains(obj))
            _objects.Add(obj);
        else if (!obj.activeSelf)
            return; // Already inert; nothing reactivated it.
        HudSuppressionRegistry.SuppressObject(obj, Owner);
    }

    internal bool ReleaseGroup(CanvasGroup group, float fadeSeconds)
    {
        if (group == null) return false;
        // The group is untracked even when the registry reports no fade.
        _groups.Remove(group);
        var fades = HudSuppressionRegistry.Release(group, Owner, fadeSeconds);
        if (fades) TrackFadeIn(group);
        return fades;
    }

    internal void ReleaseAll(float fadeSeconds)
    {
        HudSuppressionRegistry.ReleaseAll(Owner, fadeSeconds);
        HudSuppressionRegistry.ReleaseAllObjects(Owner);
        // TrackFadeIn runs after the registry releases, so only groups the registry actually began
        // fading are recorded.
        for (var i = 0; i < _groups.Count; i++) TrackFadeIn(_groups[i]);
        _groups.Clear();
        _objects.Clear();
    }

    // Synchronous restore for teardown paths that must not leave state behind
    // (setting off, scene end). Settles every element this hold was fading IN
    // so its normal HUD shows immediately afterwards.
    internal int ForceRestore()
    {
        ReleaseAll(0f);
        var restored = 0;
        for (var i = 0; i < _fadingIn.Count; i++)
        {
            var group = _fadingIn[i];
            // A group that someone else has suppressed again is left alone, so another owner's
            // hide is not undone.
            if (!HudSuppressionRegistry.IsFadingIn(group) || HudSuppressionRegistry.IsSuppressed(group)) continue;
            // A zero-second suppress followed by a zero-second release makes the registry snap the
            // group visible instead of fading it.
            HudSuppressionRegistry.Suppress(group, Owner, null, 0f);
            HudSuppressionRegistry.Release(group, Owner, 0f);
            restored++;
        }
        _fadingIn.Clear();
        return restored;
    }

    private void TrackFadeIn(CanvasGroup group)
    {
        if (HudSuppressionRegistry.IsFadingIn(group) && !_fadingIn.Contains(group)) _fadingIn.Add(group);
    }
}
