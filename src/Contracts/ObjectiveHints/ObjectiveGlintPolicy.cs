/*
 * Runs a one-shot, short emissive pulse on objective items the first time they are seen.
 * ObjectiveGlintPolicy records each target id on its first consume, so later sightings never fire,
 * and gives the pulse's brightness curve. ObjectiveGlintRuntime.TryShow swaps cloned HDRP/Lit
 * materials into the eligible slots of the target's renderers. Tick adds the accent, scaled by
 * that curve, to each clone's emissive colour, and it ends cues whose camera, target, window or
 * materials no longer match. RemoveCueAt puts back the source materials that are still replaced by
 * their clone and destroys every clone. ObjectiveGlintTransition checks whether an objective key
 * went from unfound to found.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.ObjectiveHints;

/// <summary>
/// First-sight glint policy: the one-shot-per-item rule and the 1.2s emission envelope.
/// </summary>
internal sealed class ObjectiveGlintPolicy
{
    /// <summary>
    /// The ramp-out spans the last 0.6s, from 0.6s to 1.2s, so the plateau holds from 0.15s to
    /// 0.6s.
    /// </summary>
    internal const float DurationSeconds = 1.2f;
    internal const float RampInSeconds = 0.15f;
    internal const float RampOutSeconds = 0.6f;

    internal static bool Enabled(bool masterEnabled, bool glintEnabled)
    {
        return masterEnabled && glintEnabled;
    }

    /// <summary>
    /// True when a first-sight cue should fire for the target's root object.
    /// Each target fires at most once per run, whether or not it fired when first seen.
    /// </summary>
    internal bool TryConsume(int targetId, bool enabled, bool pityActive, bool outlined)
    {
        // The id is recorded before any flag is checked, so a sighting while disabled, during pity
        // or while outlined still spends the target's only chance.
        if (!_seenTargets.Add(targetId)) return false;
        return enabled && !pityActive && !outlined;
    }

    internal void Reset()
    {
        _seenTargets.Clear();
    }

    /// <summary>Brightness multiplier over the 1.2s window: linear ramp-in at the start, a
    /// linear ramp-out over the last 0.6s; zero outside the window.</summary>
    internal static float Envelope(float elapsedSeconds)
    {
        // A negative elapsed time, and anything at or past 1.2s, gives zero.
        if (elapsedSeconds < 0f || elapsedSeconds >= DurationSeconds) return 0f;
        // For example, 0.075s gives 0.075 / 0.15 = 0.5.
        if (elapsedSeconds < RampInSeconds) return elapsedSeconds / RampInSeconds;
        if (elapsedSeconds <= RampOutSeconds) return 1f;
        // For example, 0.9s gives (1.2 - 0.9) / 0.6 = 0.5. At exactly 0.6s this also gives 1, so
        // the curve has no jump.
        return (DurationSeconds - elapsedSeconds) / RampOutSeconds;
    }

    /// <summary>
    /// Instance ids of root item objects, or of the plain target object. Only Reset empties it.
    /// </summary>
    private readonly HashSet<int> _seenTargets = new HashSet<int>();
}

/// <summary>
/// HDRP emissive-pulse objective hint: per-render-slot emissive material
/// clones driven by an envelope timer.
/// </summary>
internal static class ObjectiveGlintRuntime
{
    /// <summary>
    /// HasOutline compares these full type names with the runtime type of each component. An
    /// active, enabled component of either type marks its renderer as outlined.
    /// </summary>
    private const string CoreOutlineTypeName = "TelviVia.ShipSystems.Rendering.Outlines.Outline";
    private const string LegacyCctvOutlineTypeName = "TelviVia.ShipSystems.Surveillance.OutlineEffect.Outline";

    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorMapId = Shader.PropertyToID("_EmissiveColorMap");
    private static readonly int SurfaceTypeId = Shader.PropertyToID("_SurfaceType");
    private static readonly int AlphaCutoffId = Shader.PropertyToID("_AlphaCutoffEnable");
    private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
    private static readonly int OpaqueZTestId = Shader.PropertyToID("_ZTestDepthEqualForOpaque");
    private static readonly int GBufferZTestId = Shader.PropertyToID("_ZTestGBuffer");
    private static readonly int UseEmissiveIntensityId = Shader.PropertyToID("_UseEmissiveIntensity");

    /// <summary>
    /// One policy serves every call, so the set of seen targets lasts until ResetRunState.
    /// </summary>
    private static readonly ObjectiveGlintPolicy Policy = new ObjectiveGlintPolicy();

    /// <summary>
    /// One running glint. Accent is the colour added at full envelope, and Renderers holds only
    /// renderers where at least one slot was cloned.
    /// </summary>
    private sealed class ActiveCue
    {
        internal Component Target;
        internal Camera Camera;
        internal float StartedAt;
        internal Color Accent;
        internal readonly List<OwnedRenderer> Renderers = new List<OwnedRenderer>();
    }

    private sealed class OwnedRenderer
    {
        internal Renderer Renderer;
        internal readonly List<OwnedSlot> Slots = new List<OwnedSlot>();
    }

    /// <summary>
    /// Index is the slot's position in the renderer's shared material array. Source is restored on
    /// removal. Emission is the source's own emissive colour, the base the accent is added to.
    /// </summary>
    private sealed class OwnedSlot
    {
        internal int Index;
        internal Material Source;
        internal Material Clone;
        internal Color Emission;
    }

    /// <summary>
    /// Scratch lists shared by all calls and emptied after each use. The Renderer overload of
    /// HasOutline uses ComponentBuffer, so it can run inside a loop over RendererBuffer.
    /// </summary>
    private static readonly List<Renderer> RendererBuffer = new List<Renderer>();
    private static readonly List<MonoBehaviour> ComponentBuffer = new List<MonoBehaviour>();
    private static readonly List<Material> MaterialBuffer = new List<Material>();
    /// <summary>
    /// Running cues. IsOwned checks them so that no renderer belongs to two cues at once.
    /// </summary>
    private static readonly List<ActiveCue> Active = new List<ActiveCue>();

    /// <summary>
    /// Starts a first-sight glint on the target's eligible renderer slots. A target
    /// that is already outlined, or a renderer with property blocks, an outline or
    /// another cue's ownership, gets no glow.
    /// </summary>
    internal static void TryShow(Component target, Camera camera, bool pityBlinkActive)
    {
        if (target == null || !target.gameObject.activeInHierarchy) return;
        // Root item identity; plain decor stays on the target object.
        GrabbableObject item = target.GetComponentInParent<GrabbableObject>();
        int targetId = (item != null ? item.gameObject : target.gameObject).GetInstanceID();
        bool enabled = ObjectiveGlintPolicy.Enabled(
            ContractsBootstrap.ObjectiveHintsEnabled != null && ContractsBootstrap.ObjectiveHintsEnabled.Value,
            ContractsBootstrap.ObjectiveFirstSightGlintEnabled != null && ContractsBootstrap.ObjectiveFirstSightGlintEnabled.Value);
        // Without a live camera the first sight is spent with no glint.
        bool outlined = HasOutline(target);
        // Outlined targets also spend their sighting here. When this returns true, the camera is
        // non-null and enabled, which the cullingMask read below relies on.
        if (!Policy.TryConsume(targetId, enabled && camera != null && camera.enabled, pityBlinkActive, outlined)) return;

        ActiveCue cue = new ActiveCue
        {
            Target = target,
            Camera = camera,
            StartedAt = Time.unscaledTime,
            Accent = ContractUiTheme.HudAccent * 0.65f
        };
        // With alpha zeroed, adding the accent to a slot's emission leaves the emission's alpha as
        // it was.
        cue.Accent.a = 0f;
        Transform root = target.transform;
        bool targetIsPlayer = target is PlayerControllerB;
        root.GetComponentsInChildren(false, RendererBuffer);
        for (int i = 0; i < RendererBuffer.Count; i++)
        {
            Renderer renderer = RendererBuffer[i];
            if (renderer == null) continue;
            // The glint must never animate a slot it does not exclusively own.
            if (!IsEligible(renderer, camera.cullingMask, item, targetIsPlayer) || HasOutline(renderer) || renderer.HasPropertyBlock() || IsOwned(renderer)) continue;
            OwnEligibleSlots(renderer, cue);
        }
        RendererBuffer.Clear();
        // A target with no ownable slot gets no cue, but its one sighting is already spent.
        if (cue.Renderers.Count == 0) return;

        Active.Add(cue);
    }

    /// <summary>Drives the emission envelope; restores every clone that ended.</summary>
    internal static void Tick(Camera camera, bool enabled)
    {
        if (Active.Count == 0) return;
        // Switching either setting off, or losing the camera, ends every cue and restores all
        // original materials at once.
        if (!enabled ||
            ContractsBootstrap.ObjectiveHintsEnabled == null || !ContractsBootstrap.ObjectiveHintsEnabled.Value ||
            ContractsBootstrap.ObjectiveFirstSightGlintEnabled == null || !ContractsBootstrap.ObjectiveFirstSightGlintEnabled.Value ||
            camera == null || !camera.enabled)
        {
            ClearActive();
            return;
        }
        // The loop runs backwards because RemoveCueAt removes from Active.
        for (int cueIndex = Active.Count - 1; cueIndex >= 0; cueIndex--)
        {
            ActiveCue cue = Active[cueIndex];
            float elapsed = Time.unscaledTime - cue.StartedAt;
            // A changed camera, a gone target, an ended window, a new outline or a lost
            // material slot ends the cue immediately.
            if (cue.Camera != camera || cue.Target == null ||
                !cue.Target.gameObject.activeInHierarchy ||
                elapsed < 0f || elapsed >= ObjectiveGlintPolicy.DurationSeconds ||
                HasOutline(cue.Target) || !OwnsUnchangedSlots(cue))
            {
                RemoveCueAt(cueIndex);
                continue;
            }

            // For example, at 0.9s the envelope is 0.5, so half of the accent (0.65 × HudAccent)
            // is added.
            Color addValue = cue.Accent * ObjectiveGlintPolicy.Envelope(elapsed);
            for (int rendererIndex = 0; rendererIndex < cue.Renderers.Count; rendererIndex++)
            {
                List<OwnedSlot> slots = cue.Renderers[rendererIndex].Slots;
                for (int slotIndex = 0; slotIndex < slots.Count; slotIndex++)
                {
                    OwnedSlot slot = slots[slotIndex];
                    // The absolute value is rebuilt from the stored base every frame, so additions
                    // never pile up across ticks.
                    slot.Clone.SetColor(EmissiveColorId, slot.Emission + addValue);
                }
            }
        }
    }

    /// <summary>Ends every cue related to one of the targets (same object, parent or child);
    /// an unmatched target is a cheap no-op.</summary>
    internal static void CancelTargets(List<Component> targets)
    {
        // Cues whose target has been destroyed are also removed while scanning, even if no listed
        // target matches.
        if (targets == null || targets.Count == 0) return;
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Component activeTarget = Active[i].Target;
            if (activeTarget == null)
            {
                RemoveCueAt(i);
                continue;
            }
            for (int j = 0; j < targets.Count; j++)
            {
                Component target = targets[j];
                if (target == null) continue;
                // Relation goes both ways: a listed child collider cancels a cue on its item root,
                // and a listed root cancels a cue on one of its children.
                bool related = ReferenceEquals(target, activeTarget) ||
                    target.transform.IsChildOf(activeTarget.transform) ||
                    activeTarget.transform.IsChildOf(target.transform);
                if (!related) continue;
                RemoveCueAt(i);
                break;
            }
        }
    }

    internal static void ClearActive()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            RemoveCueAt(i);
        }
    }

    internal static void ResetRunState()
    {
        ClearActive();
        Policy.Reset();
    }

    /// <summary>
    /// This is a linear scan over every renderer of every cue. It is called once per candidate
    /// renderer in TryShow.
    /// </summary>
    private static bool IsOwned(Renderer renderer)
    {
        for (int i = 0; i < Active.Count; i++)
        {
            List<OwnedRenderer> owned = Active[i].Renderers;
            for (int j = 0; j < owned.Count; j++)
            {
                if (owned[j].Renderer == renderer) return true;
            }
        }
        return false;
    }

    private static bool OwnsUnchangedSlots(ActiveCue cue)
    {
        for (int r = 0; r < cue.Renderers.Count; r++)
        {
            OwnedRenderer owned = cue.Renderers[r];
            Renderer renderer = owned.Renderer;
            // A renderer that has been disabled, deactivated or given a property block is no
            // longer exclusively owned, so the cue ends.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.HasPropertyBlock()) return false;
            renderer.GetSharedMaterials(MaterialBuffer);
            bool unchanged = true;
            for (int s = 0; s < owned.Slots.Count; s++)
            {
                OwnedSlot slot = owned.Slots[s];
                // If anything else has written into an owned slot, or the array has shrunk, the
                // cue gives that slot up by ending.
                if (slot.Index >= MaterialBuffer.Count || MaterialBuffer[slot.Index] != slot.Clone)
                {
                    unchanged = false;
                    break;
                }
            }
            MaterialBuffer.Clear();
            if (!unchanged) return false;
        }
        return true;
    }

    private static void RemoveCueAt(int index)
    {
        ActiveCue cue = Active[index];
        for (int r = 0; r < cue.Renderers.Count; r++)
        {
            OwnedRenderer owned = cue.Renderers[r];
            Renderer renderer = owned.Renderer;
            if (renderer != null)
            {
                renderer.GetSharedMaterials(MaterialBuffer);
                bool changed = false;
                for (int s = 0; s < owned.Slots.Count; s++)
                {
                    OwnedSlot slot = owned.Slots[s];
                    // Only slots that still hold this cue's clone get their source back. A
                    // material something else put in the slot is left in place.
                    if (slot.Index >= MaterialBuffer.Count || MaterialBuffer[slot.Index] != slot.Clone) continue;
                    MaterialBuffer[slot.Index] = slot.Source;
                    changed = true;
                }
                // The material array is written back only when at least one slot was restored.
                if (changed) renderer.SetSharedMaterials(MaterialBuffer);
                MaterialBuffer.Clear();
            }
            // Clones are destroyed whether or not they were restored, so a clone swapped out by
            // other code is still freed.
            for (int s = 0; s < owned.Slots.Count; s++)
            {
                Material clone = owned.Slots[s].Clone;
                if (clone != null) UnityEngine.Object.Destroy(clone);
            }
        }
        Active.RemoveAt(index);
    }

    private static void OwnEligibleSlots(Renderer renderer, ActiveCue cue)
    {
        renderer.GetSharedMaterials(MaterialBuffer);
        // Created lazily, so a renderer with no cloneable slot is never recorded or written to.
        OwnedRenderer owned = null;
        for (int i = 0; i < MaterialBuffer.Count; i++)
        {
            Material source = MaterialBuffer[i];
            if (!CanClone(source)) continue;
            if (owned == null)
            {
                owned = new OwnedRenderer { Renderer = renderer };
            }
            // The clone copies all of the source's properties. HideAndDontSave keeps it out of the
            // hierarchy and out of saving, which is why RemoveCueAt must destroy it.
            Material clone = new Material(source)
            {
                name = source.name + " (Objective glint)",
                hideFlags = HideFlags.HideAndDontSave
            };
            Color emission = source.GetColor(EmissiveColorId);
            // Where the shader has the emissive-intensity toggle, it is turned off so that the
            // _EmissiveColor written each Tick is the value in use.
            if (clone.HasProperty(UseEmissiveIntensityId)) clone.SetFloat(UseEmissiveIntensityId, 0f);
            // The emission keyword is forced on even for sources without it. Because the base
            // emission is the source's own, the clone matches the source when the envelope is
            // zero.
            clone.EnableKeyword("_EMISSION");
            clone.SetColor(EmissiveColorId, emission);
            owned.Slots.Add(new OwnedSlot { Index = i, Source = source, Clone = clone, Emission = emission });
            MaterialBuffer[i] = clone;
        }
        if (owned != null)
        {
            cue.Renderers.Add(owned);
            // All clones for this renderer go in with a single write of the material array.
            renderer.SetSharedMaterials(MaterialBuffer);
        }
        MaterialBuffer.Clear();
    }

    private static bool CanClone(Material source)
    {
        // Accepts only supported HDRP/Lit materials that are opaque (surface type 0), with a
        // render queue from 2000 up to but not including 2450. It also requires no alpha test or
        // clip, no emissive texture, depth writes on, and each depth test that is present set to
        // Equal or LessEqual.
        if (source == null || source.shader == null || !source.shader.isSupported ||
            !string.Equals(source.shader.name, "HDRP/Lit", StringComparison.Ordinal) ||
            !source.HasProperty(EmissiveColorId) ||
            !source.HasProperty(SurfaceTypeId) ||
            source.GetFloat(SurfaceTypeId) != 0f ||
            source.renderQueue < 2000 || source.renderQueue >= 2450 ||
            source.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") ||
            source.IsKeywordEnabled("_ALPHATEST_ON") ||
            (source.HasProperty(AlphaCutoffId) && source.GetFloat(AlphaCutoffId) != 0f) ||
            (source.HasProperty(AlphaClipId) && source.GetFloat(AlphaClipId) != 0f) ||
            (source.HasProperty(EmissiveColorMapId) && source.GetTexture(EmissiveColorMapId) != null) ||
            (source.HasProperty(ZWriteId) && source.GetFloat(ZWriteId) != 1f) ||
            (source.HasProperty(ZTestId) && !DepthTestIsNormal(source.GetFloat(ZTestId))) ||
            (source.HasProperty(OpaqueZTestId) && !DepthTestIsNormal(source.GetFloat(OpaqueZTestId))) ||
            (source.HasProperty(GBufferZTestId) && !DepthTestIsNormal(source.GetFloat(GBufferZTestId))))
            return false;
        string renderType = source.GetTag("RenderType", false, string.Empty);
        // A material with no RenderType tag is accepted, like one tagged Opaque.
        return string.IsNullOrEmpty(renderType) || string.Equals(renderType, "Opaque", StringComparison.Ordinal);
    }

    private static bool DepthTestIsNormal(float value)
    {
        // The depth-test properties are stored as floats, so the enum values are cast before
        // comparing.
        return value == (float)UnityEngine.Rendering.CompareFunction.Equal || value == (float)UnityEngine.Rendering.CompareFunction.LessEqual;
    }

    private static bool IsEligible(Renderer renderer, int cullingMask, GrabbableObject targetItem, bool targetIsPlayer)
    {
        if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
        // Keeps mesh and skinned-mesh renderers that draw more than shadows, sit on a layer the
        // camera renders and are not under a scan node. Renderers under a player are kept only
        // when the target itself is a player.
        if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) ||
            renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly ||
            (cullingMask & (1 << renderer.gameObject.layer)) == 0 ||
            renderer.GetComponentInParent<ScanNodeProperties>() != null ||
            (!targetIsPlayer && renderer.GetComponentInParent<PlayerControllerB>() != null))
            return false;
        GrabbableObject item = renderer.GetComponentInParent<GrabbableObject>();
        // Decor with no item above it passes. A renderer under a different item than the target's
        // does not.
        return item == null || item == targetItem;
    }

    private static bool HasOutline(Component target)
    {
        // GetComponentInParent also checks the target's own object, so this tests the nearest
        // renderer on the target or above it.
        Renderer rootRenderer = target.GetComponentInParent<Renderer>();
        if (rootRenderer != null && HasOutline(rootRenderer)) return true;
        // The outlined renderer may sit below the target, so inspect the visible subtree too.
        target.transform.GetComponentsInChildren(false, RendererBuffer);
        bool result = false;
        for (int i = 0; i < RendererBuffer.Count; i++)
        {
            Renderer renderer = RendererBuffer[i];
            if (renderer == null || !HasOutline(renderer)) continue;
            result = true;
            break;
        }
        RendererBuffer.Clear();
        return result;
    }

    private static bool HasOutline(Renderer renderer)
    {
        if (ObjectiveHintOutlines.IsOutlined(renderer)) return true;
        renderer.GetComponents(ComponentBuffer);
        for (int i = 0; i < ComponentBuffer.Count; i++)
        {
            MonoBehaviour component = ComponentBuffer[i];
            if (component == null || !component.isActiveAndEnabled) continue;
            Type type = component.GetType();
            if (!string.Equals(type.FullName, CoreOutlineTypeName, StringComparison.Ordinal) &&
                !string.Equals(type.FullName, LegacyCctvOutlineTypeName, StringComparison.Ordinal)) continue;
            // The buffer is emptied before the early return as well, so the next caller starts
            // with it empty.
            ComponentBuffer.Clear();
            return true;
        }
        ComponentBuffer.Clear();
        return false;
    }
}

/// <summary>Completion transition: the same key was unfound before and is now found
/// with a higher found count. Null keys never complete.</summary>
internal static class ObjectiveGlintTransition
{
    internal static bool IsCompleted(string previousKey, bool previousUnfound, int previousFoundCount,
        string currentKey, bool currentFound, int currentFoundCount)
    {
        // For example, ("A", unfound, 2) then ("A", found, 3) completes. A same count, a changed
        // key or a null key does not.
        return previousUnfound && previousKey != null && currentKey != null &&
               string.Equals(previousKey, currentKey, StringComparison.Ordinal) &&
               currentFound && currentFoundCount > previousFoundCount;
    }
}
