using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Shared record of HUD canvas groups and objects hidden on behalf of named owners. Several owners
/// may hold one group; it stays hidden until the last of them lets go, and then returns to the state
/// it had before the first claim, fading its alpha back in when a fade length is given.
/// </summary>
internal static class HudSuppressionRegistry
{
    private sealed class GroupHold
    {
        internal readonly HashSet<string> Owners = new HashSet<string>();
        internal float Alpha;
        internal bool Interactable;
        internal bool BlocksRaycasts;
        internal HUDElement Element;
        internal float ElementTargetAlpha;
    }

    private sealed class ObjectHold
    {
        internal readonly HashSet<string> Owners = new HashSet<string>();
        internal bool WasActive;
    }

    private sealed class Fade
    {
        internal bool In;
        internal float From;
        internal float To;
        internal float StartTime;
        internal float Seconds;
    }

    private static readonly Dictionary<CanvasGroup, GroupHold> Groups = new Dictionary<CanvasGroup, GroupHold>();
    private static readonly Dictionary<GameObject, ObjectHold> Objects = new Dictionary<GameObject, ObjectHold>();
    private static readonly Dictionary<CanvasGroup, Fade> Fades = new Dictionary<CanvasGroup, Fade>();
    private static readonly List<CanvasGroup> Scratch = new List<CanvasGroup>();
    private static bool _tickRegistered;

    internal static int SuppressedGroupCount => Groups.Count;
    internal static int SuppressedObjectCount => Objects.Count;

    internal static bool IsSuppressed(CanvasGroup group) => group != null && Groups.ContainsKey(group);

    internal static bool IsFadingIn(CanvasGroup group) => group != null && Fades.TryGetValue(group, out var fade) && fade.In;

    /// <summary>
    /// Hides the group for the owner. Repeating a claim is harmless: the state saved on the first
    /// claim is kept and the group is only hidden again.
    /// </summary>
    internal static void Suppress(CanvasGroup group, string owner, HUDElement element, float fadeSeconds)
    {
        if (group == null) return;
        if (!Groups.TryGetValue(group, out var hold))
        {
            hold = new GroupHold
            {
                Alpha = group.alpha,
                Interactable = group.interactable,
                BlocksRaycasts = group.blocksRaycasts
            };
            // A group still fading back in is remembered at the state the fade was heading for.
            if (Fades.TryGetValue(group, out var fade) && fade.In)
            {
                hold.Alpha = fade.To;
                Fades.Remove(group);
            }
            Groups[group] = hold;
        }
        if (element != null && hold.Element == null)
        {
            hold.Element = element;
            hold.ElementTargetAlpha = element.targetAlpha;
        }
        hold.Owners.Add(owner);

        group.interactable = false;
        group.blocksRaycasts = false;
        if (hold.Element != null) hold.Element.targetAlpha = 0f;
        if (Fades.ContainsKey(group)) return; // Already fading out.
        if (fadeSeconds > 0f && group.alpha > 0f)
            StartFade(group, false, group.alpha, 0f, fadeSeconds);
        else
            group.alpha = 0f;
    }

    internal static void SuppressObject(GameObject obj, string owner)
    {
        if (obj == null) return;
        if (!Objects.TryGetValue(obj, out var hold))
        {
            hold = new ObjectHold { WasActive = obj.activeSelf };
            Objects[obj] = hold;
        }
        hold.Owners.Add(owner);
        if (obj.activeSelf) obj.SetActive(false);
    }

    /// <summary>
    /// Lets go of the owner's claim. Returns true when this was the last claim and the group has
    /// started fading back in; a zero fade restores it at once and returns false.
    /// </summary>
    internal static bool Release(CanvasGroup group, string owner, float fadeSeconds)
    {
        if (group == null || !Groups.TryGetValue(group, out var hold)) return false;
        if (!hold.Owners.Remove(owner) || hold.Owners.Count > 0) return false;
        Groups.Remove(group);
        Fades.Remove(group);

        group.interactable = hold.Interactable;
        group.blocksRaycasts = hold.BlocksRaycasts;
        if (hold.Element != null) hold.Element.targetAlpha = hold.ElementTargetAlpha;
        if (fadeSeconds > 0f && hold.Alpha > group.alpha)
        {
            StartFade(group, true, group.alpha, hold.Alpha, fadeSeconds);
            return true;
        }
        group.alpha = hold.Alpha;
        return false;
    }

    internal static void ReleaseAll(string owner, float fadeSeconds)
    {
        Scratch.Clear();
        foreach (var pair in Groups)
            if (pair.Value.Owners.Contains(owner)) Scratch.Add(pair.Key);
        for (var i = 0; i < Scratch.Count; i++)
        {
            if (Scratch[i] == null) Groups.Remove(Scratch[i]); // Destroyed with its HUD.
            else Release(Scratch[i], owner, fadeSeconds);
        }
        Scratch.Clear();
    }

    internal static void ReleaseAllObjects(string owner)
    {
        var released = new List<GameObject>();
        foreach (var pair in Objects)
            if (pair.Value.Owners.Remove(owner) && pair.Value.Owners.Count == 0) released.Add(pair.Key);
        for (var i = 0; i < released.Count; i++)
        {
            var obj = released[i];
            var wasActive = Objects[obj].WasActive;
            Objects.Remove(obj);
            if (obj != null && obj.activeSelf != wasActive) obj.SetActive(wasActive);
        }
    }

    /// <summary>
    /// Drops every claim of every owner and puts each group and object back at once, landing any
    /// fade at its end state.
    /// </summary>
    internal static void ForceRestoreAll(string reason)
    {
        var groups = Groups.Count;
        var objects = Objects.Count;
        foreach (var pair in Fades)
            if (pair.Key != null) pair.Key.alpha = pair.Value.To;
        Fades.Clear();
        foreach (var pair in Groups)
        {
            var group = pair.Key;
            var hold = pair.Value;
            if (hold.Element != null) hold.Element.targetAlpha = hold.ElementTargetAlpha;
            if (group == null) continue;
            group.alpha = hold.Alpha;
            group.interactable = hold.Interactable;
            group.blocksRaycasts = hold.BlocksRaycasts;
        }
        Groups.Clear();
        foreach (var pair in Objects)
            if (pair.Key != null && pair.Key.activeSelf != pair.Value.WasActive) pair.Key.SetActive(pair.Value.WasActive);
        Objects.Clear();
        if (groups > 0 || objects > 0)
            Plugin.Log?.LogInfo($"[HudSuppression] Force-restored {groups} canvas group(s) and {objects} object(s) ({reason}).");
    }

    private static void StartFade(CanvasGroup group, bool fadeIn, float from, float to, float seconds)
    {
        Fades[group] = new Fade { In = fadeIn, From = from, To = to, StartTime = Time.unscaledTime, Seconds = seconds };
        if (_tickRegistered) return;
        _tickRegistered = true;
        ModuleTickRegistry.RegisterTick("com.zenririx.company", 1000, nameof(HudSuppressionRegistry), Tick);
    }

    // Advances the running fades once per frame and drops those that have landed.
    private static void Tick()
    {
        if (Fades.Count == 0) return;
        Scratch.Clear();
        foreach (var pair in Fades)
        {
            var group = pair.Key;
            var fade = pair.Value;
            if (group == null)
            {
                Scratch.Add(group);
                continue;
            }
            var t = Mathf.Clamp01((Time.unscaledTime - fade.StartTime) / fade.Seconds);
            group.alpha = Mathf.Lerp(fade.From, fade.To, t);
            if (t >= 1f) Scratch.Add(group);
        }
        for (var i = 0; i < Scratch.Count; i++) Fades.Remove(Scratch[i]);
        Scratch.Clear();
    }
}
