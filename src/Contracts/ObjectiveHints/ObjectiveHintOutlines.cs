/*
 * Keeps one registry of outlined renderers per ObjectiveOutlineOwner value and drives a single
 * OutlineEffect host attached to one camera. Show and Request build or refresh entries, and each
 * entry owns the eligible renderers found under its target plus a ShownAt/HoldUntil clock from
 * which OutlineHaloStyle derives opacity. Tick must run every frame: it advances opacity, drops
 * entries whose renderers are gone or whose fade has finished, and destroys the host once every
 * owner list is empty. The Outlined map gives each renderer to exactly one entry, except that a
 * Pity request takes renderers away from a FirstSight entry and inherits its opacity. Entries are
 * pooled through FreeEntries.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Rendering.Outlines;

namespace TelviVia.Contracts.ObjectiveHints
{
    // First-sight and blink share one outline host on the local gameplay camera. Each target keeps
    // its own clock and owner, so completing or cancelling one effect never turns off the other.
    internal static class ObjectiveHintOutlines
    {
        /// <summary>
        /// One target held by one owner. Opacity caches the last value pushed to the effect, so
        /// Apply pushes only on change. Renderers lists exactly the renderers this entry owns in
        /// Outlined.
        /// </summary>
        private sealed class TargetEntry
        {
            internal ObjectiveOutlineOwner Owner;
            internal Component Target;
            /// <summary>
            /// Backdated start of the pop-in curve, so the curve can resume from a non-zero opacity
            /// instead of restarting.
            /// </summary>
            internal float ShownAt;
            /// <summary>
            /// End of the full-strength hold; once now passes it the halo fades, and Tick removes
            /// the entry when FadeFinished reports true.
            /// </summary>
            internal float HoldUntil;
            internal float Opacity;
            internal readonly List<Renderer> Renderers = new List<Renderer>(4);
        }

        private const string HostName = "ZENRIRIX_ObjectiveHintOutlineHost";
        private const string LeaseName = "contracted-objective-hint";

        /// <summary>
        /// Indexed by (int)owner with length ObjectiveOutlineOwners.Count, so every owner value
        /// must fall in 0..Count-1.
        /// </summary>
        private static readonly List<TargetEntry>[] Owners = CreateOwnerLists();
        /// <summary>
        /// Reverse map from renderer to its owning entry; OutlineTarget consults it so two entries
        /// never outline the same renderer.
        /// </summary>
        private static readonly Dictionary<Renderer, TargetEntry> Outlined =
            new Dictionary<Renderer, TargetEntry>();
        private static readonly List<TargetEntry> FreeEntries = new List<TargetEntry>();
        /// <summary>
        /// Scratch buffers reused by OutlineTarget and CollectPrimaryLodRenderers; each is cleared
        /// after use so no renderer is kept alive between calls.
        /// </summary>
        private static readonly List<Renderer> RendererBuffer = new List<Renderer>();
        private static readonly List<LODGroup> LodGroupBuffer = new List<LODGroup>();
        private static readonly HashSet<Renderer> LodManaged = new HashSet<Renderer>();
        private static readonly HashSet<Renderer> LodPrimary = new HashSet<Renderer>();
        /// <summary>
        /// A non-null _camera reference with an _effect that compares equal to null means the host
        /// object was destroyed elsewhere; DropDeadHost detects exactly this pairing.
        /// </summary>
        private static OutlineEffect _effect;
        private static Camera _camera;
        private static bool _shaderFailureLogged;

        private static List<TargetEntry>[] CreateOwnerLists()
        {
            var owners = new List<TargetEntry>[ObjectiveOutlineOwners.Count];
            for (int i = 0; i < owners.Length; i++) owners[i] = new List<TargetEntry>();
            return owners;
        }

        /// <summary>
        /// Replaces the owner's target set. Entries whose target is missing from targets get their
        /// hold ended, so they fade out rather than vanish, and this happens even when the call
        /// then returns false. Passing an empty list therefore fades out everything this owner
        /// shows. The method returns true when at least one target yielded eligible renderers.
        /// </summary>
        internal static bool Show(ObjectiveOutlineOwner owner, Camera gameplayCamera,
                                  List<Component> targets, float now, float holdUntil)
        {
            DropDeadHost();
            List<TargetEntry> entries = Owners[(int)owner];
            for (int i = 0; i < entries.Count; i++)
            {
                TargetEntry entry = entries[i];
                if (!ContainsTarget(targets, entry.Target)) EndHold(entry, now);
            }

            if (gameplayCamera == null || targets == null || targets.Count == 0 || !ShadersResolved())
                return false;
            // Moves the registry off a different camera before any entry is built, so new entries
            // are not pushed to the old host.
            PrepareCamera(gameplayCamera);
            int cullingMask = gameplayCamera.cullingMask;
            bool shown = false;
            for (int i = 0; i < targets.Count; i++)
            {
                Component target = targets[i];
                if (target != null && RequestTarget(owner, target, cullingMask, now, holdUntil)) shown = true;
            }
            // The host is attached only once entries exist; EnsureHost then pushes every entry's
            // cached opacity.
            if (shown) EnsureHost(gameplayCamera);
            return shown;
        }

        /// <summary>
        /// Adds or refreshes a single target without ending the hold on the owner's other entries.
        /// </summary>
        internal static bool Request(ObjectiveOutlineOwner owner, Camera gameplayCamera,
                                     Component target, float now, float holdUntil)
        {
            DropDeadHost();
            if (gameplayCamera == null || target == null || !ShadersResolved()) return false;
            PrepareCamera(gameplayCamera);
            if (!RequestTarget(owner, target, gameplayCamera.cullingMask, now, holdUntil)) return false;
            EnsureHost(gameplayCamera);
            return true;
        }

        /// <summary>
        /// Fades out every entry of the owner by ending its hold; Tick removes them once the fade
        /// finishes, unlike Clear, which removes them at once.
        /// </summary>
        internal static void Release(ObjectiveOutlineOwner owner, float now)
        {
            DropDeadHost();
            List<TargetEntry> entries = Owners[(int)owner];
            for (int i = 0; i < entries.Count; i++) EndHold(entries[i], now);
        }

        /// <summary>
        /// Ends the hold on every entry of this owner whose target is one of targets, or is an
        /// ancestor or descendant of one of them.
        /// </summary>
        internal static void ReleaseRelated(ObjectiveOutlineOwner owner, List<Component> targets, float now)
        {
            DropDeadHost();
            List<TargetEntry> entries = Owners[(int)owner];
            if (targets == null || targets.Count == 0 || entries.Count == 0) return;
            for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                TargetEntry entry = entries[entryIndex];
                Component owned = entry.Target;
                if (owned == null) continue;
                for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
                {
                    Component target = targets[targetIndex];
                    if (target == null) continue;
                    if (ReferenceEquals(target, owned) || target.transform.IsChildOf(owned.transform) ||
                        owned.transform.IsChildOf(target.transform))
                    {
                        EndHold(entry, now);
                        // The entry's hold is already ended, so the remaining targets need not be
                        // checked for it.
                        break;
                    }
                }
            }
        }

        internal static void Tick(float now)
        {
            // Nothing is registered without a host; DropDeadHost returning true means the state
            // was just discarded.
            if (ReferenceEquals(_camera, null) || DropDeadHost()) return;
            for (int owner = 0; owner < Owners.Length; owner++)
            {
                List<TargetEntry> entries = Owners[owner];
                // Runs backwards because RemoveEntryAt shrinks the list being walked.
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    TargetEntry entry = entries[i];
                    PruneDestroyed(entry);
                    // An entry goes once all its renderers are destroyed or its fade has
                    // completed; otherwise its opacity is advanced.
                    if (entry.Renderers.Count == 0 || OutlineHaloStyle.FadeFinished(now, entry.HoldUntil))
                    {
                        RemoveEntryAt(entries, i);
                        continue;
                    }
                    Apply(entry, now);
                }
            }
            DestroyHostIfIdle();
        }

        /// <summary>
        /// Stays true during fade-out, since entries remain until Tick sees their fade finish.
        /// </summary>
        internal static bool IsShowing(ObjectiveOutlineOwner owner)
        {
            return Owners[(int)owner].Count > 0 && HostAlive();
        }

        internal static bool IsOnCamera(Camera camera) { return HostAlive() && ReferenceEquals(_camera, camera); }

        internal static bool IsOutlined(Renderer renderer)
        {
            return HostAlive() && !ReferenceEquals(renderer, null) && Outlined.ContainsKey(renderer);
        }

        /// <summary>
        /// Removes the owner's entries and their effect targets immediately, then destroys the host
        /// if no owner has entries left.
        /// </summary>
        internal static void Clear(ObjectiveOutlineOwner owner)
        {
            DropDeadHost();
            List<TargetEntry> entries = Owners[(int)owner];
            for (int i = entries.Count - 1; i >= 0; i--) RemoveEntryAt(entries, i);
            DestroyHostIfIdle();
        }

        /// <summary>
        /// `_effect != null` uses Unity's overloaded equality, so a destroyed effect counts as
        /// dead.
        /// </summary>
        private static bool HostAlive() { return !ReferenceEquals(_camera, null) && _effect != null; }

        /// <summary>
        /// Returns true only when it discarded state. Entries go straight back to the pool without
        /// RemoveTarget, because the effect they were pushed to no longer exists.
        /// </summary>
        private static bool DropDeadHost()
        {
            if (ReferenceEquals(_camera, null) || _effect != null) return false;
            // The host was destroyed underneath the registry (scene reload). Discard the stale
            // ownership.
            for (int i = 0; i < Owners.Length; i++)
            {
                List<TargetEntry> entries = Owners[i];
                for (int j = 0; j < entries.Count; j++) ReturnEntry(entries[j]);
                entries.Clear();
            }
            Outlined.Clear();
            _effect = null;
            _camera = null;
            return true;
        }

        /// <summary>
        /// Warns only on the first failure, so a missing shader does not log every frame.
        /// </summary>
        private static bool ShadersResolved()
        {
            if (OutlineRuntimeAssets.HasShaders()) return true;
            if (!_shaderFailureLogged)
            {
                _shaderFailureLogged = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Hints] The outline shaders could not be resolved (ZENRIRIXCore's" +
                    " zenririx-outlinehalo.bundle has neither); objective hints pulse the card word only" +
                    " and first sightings draw no outline.");
            }
            return false;
        }

        /// <summary>
        /// Clearing each owner removes all entries, and the last Clear destroys the idle host, so
        /// the next EnsureHost attaches to the new camera.
        /// </summary>
        private static void PrepareCamera(Camera camera)
        {
            if (ReferenceEquals(_camera, null) || ReferenceEquals(_camera, camera)) return;
            // The old host belongs to another camera. Clear every owner so the host is rebuilt
            // on the new camera.
            for (int i = 0; i < Owners.Length; i++) Clear((ObjectiveOutlineOwner)i);
        }

        /// <summary>
        /// Entries created while no host existed had their Push skipped in Apply; this loop sends
        /// their cached opacity now that the host exists.
        /// </summary>
        private static void EnsureHost(Camera camera)
        {
            if (_effect != null) return;
            _effect = OutlineEffect.AttachRegistryHost(camera, HostName, LeaseName);
            _camera = camera;
            for (int i = 0; i < Owners.Length; i++)
            {
                List<TargetEntry> entries = Owners[i];
                for (int j = 0; j < entries.Count; j++) Push(entries[j]);
            }
        }

        private static void DestroyHostIfIdle()
        {
            for (int i = 0; i < Owners.Length; i++) if (Owners[i].Count > 0) return;
            DestroyHost();
        }

        /// <summary>
        /// The fields are cleared first so later calls see no host. SetActive(false) stops the
        /// object at once, because Object.Destroy only takes effect after the current frame's
        /// update.
        /// </summary>
        private static void DestroyHost()
        {
            OutlineEffect effect = _effect;
            _effect = null;
            _camera = null;
            if (effect == null) return;
            GameObject go = effect.gameObject;
            go.SetActive(false);
            Object.Destroy(go);
        }

        /// <summary>
        /// An existing entry with live renderers is refreshed. One whose renderers were all
        /// destroyed is removed and rebuilt by collecting renderers again. A new entry starts with
        /// Opacity -1 so the first Apply always pushes.
        /// </summary>
        private static bool RequestTarget(ObjectiveOutlineOwner owner, Component target,
                                          int cullingMask, float now, float holdUntil)
        {
            List<TargetEntry> entries = Owners[(int)owner];
            int index = FindEntry(entries, target);
            if (index >= 0)
            {
                TargetEntry entry = entries[index];
                PruneDestroyed(entry);
                if (entry.Renderers.Count > 0)
                {
                    Refresh(entry, now, holdUntil);
                    return true;
                }
                RemoveEntryAt(entries, index);
            }

            TargetEntry created = RentEntry();
            created.Owner = owner;
            created.Target = target;
            created.Opacity = -1f;
            float inheritedOpacity = OutlineTarget(created, target, cullingMask);
            // No eligible renderer under the target: the entry goes back to the pool and the
            // target counts as not shown.
            if (created.Renderers.Count == 0)
            {
                ReturnEntry(created);
                return false;
            }
            // ShownAt is backdated by InversePopIn(inheritedOpacity), so a Pity entry that took
            // FirstSight renderers continues from their brightness instead of restarting.
            created.ShownAt = now - OutlineHaloStyle.InversePopIn(inheritedOpacity);
            created.HoldUntil = holdUntil;
            entries.Add(created);
            Apply(created, now);
            return true;
        }

        /// <summary>
        /// If the hold has already expired, the pop-in restarts from the current fading opacity
        /// with the new hold. Otherwise the hold is only extended, never shortened: with HoldUntil
        /// 10 at now 8, a request for 9 keeps 10 and a request for 12 sets 12.
        /// </summary>
        private static void Refresh(TargetEntry entry, float now, float holdUntil)
        {
            if (now > entry.HoldUntil)
            {
                float current = OutlineHaloStyle.Opacity(now, entry.ShownAt, entry.HoldUntil);
                entry.ShownAt = now - OutlineHaloStyle.InversePopIn(current);
                entry.HoldUntil = holdUntil;
            }
            else if (holdUntil > entry.HoldUntil) entry.HoldUntil = holdUntil;
            Apply(entry, now);
        }

        /// <summary>
        /// Pulls HoldUntil back to now so the fade starts this frame. An earlier HoldUntil is left
        /// alone so a fade in progress is not restarted.
        /// </summary>
        private static void EndHold(TargetEntry entry, float now)
        {
            if (entry.HoldUntil > now) entry.HoldUntil = now;
            Apply(entry, now);
        }

        private static void Apply(TargetEntry entry, float now)
        {
            float opacity = OutlineHaloStyle.Opacity(now, entry.ShownAt, entry.HoldUntil);
            if (opacity == entry.Opacity) return;
            entry.Opacity = opacity;
            Push(entry);
        }

        /// <summary>
        /// Does nothing until a host exists. Every owner writes to the same HintChannel, with the
        /// entry's cached opacity.
        /// </summary>
        private static void Push(TargetEntry entry)
        {
            OutlineEffect effect = _effect;
            if (effect == null) return;
            List<Renderer> renderers = entry.Renderers;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null)
                    effect.SetTarget(renderer, ObjectiveOutlineOwners.HintChannel, entry.Opacity);
            }
        }

        /// <summary>
        /// Drops renderers that Unity reports as destroyed, both from the entry and from the
        /// Outlined map.
        /// </summary>
        private static void PruneDestroyed(TargetEntry entry)
        {
            List<Renderer> renderers = entry.Renderers;
            for (int i = renderers.Count - 1; i >= 0; i--)
            {
                Renderer renderer = renderers[i];
                if (renderer != null) continue;
                renderers.RemoveAt(i);
                Outlined.Remove(renderer);
            }
        }

        private static int FindEntry(List<TargetEntry> entries, Component target)
        {
            for (int i = 0; i < entries.Count; i++) if (ReferenceEquals(entries[i].Target, target)) return i;
            return -1;
        }

        private static bool ContainsTarget(List<Component> targets, Component target)
        {
            if (targets == null || target == null) return false;
            for (int i = 0; i < targets.Count; i++) if (ReferenceEquals(targets[i], target)) return true;
            return false;
        }

        /// <summary>
        /// Takes the entry out of its owner list, releases its renderers from Outlined and, when
        /// the host is alive, from the effect, then pools the entry.
        /// </summary>
        private static void RemoveEntryAt(List<TargetEntry> entries, int index)
        {
            TargetEntry entry = entries[index];
            entries.RemoveAt(index);
            OutlineEffect effect = _effect;
            bool hostAlive = effect != null;
            List<Renderer> renderers = entry.Renderers;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                Outlined.Remove(renderer);
                if (hostAlive) effect.RemoveTarget(renderer);
            }
            ReturnEntry(entry);
        }

        /// <summary>
        /// Pops the most recently returned entry. Its ShownAt, HoldUntil, Opacity and Owner keep
        /// stale values, so RequestTarget sets each of them.
        /// </summary>
        private static TargetEntry RentEntry()
        {
            int last = FreeEntries.Count - 1;
            if (last < 0) return new TargetEntry();
            TargetEntry entry = FreeEntries[last];
            FreeEntries.RemoveAt(last);
            return entry;
        }

        private static void ReturnEntry(TargetEntry entry)
        {
            entry.Renderers.Clear();
            // Do not retain the halo target in the free pool.
            entry.Target = null;
            FreeEntries.Add(entry);
        }

        /// <summary>
        /// Collects the active, eligible renderers under the target into the entry. A renderer
        /// already owned elsewhere is skipped, except when this entry is Pity and the owner is
        /// FirstSight. In that case the renderer moves over and the highest previous opacity is
        /// returned: FirstSight renderers at 0.4 and 0.7 yield 0.7. If no renderer moves, the
        /// result is 0.
        /// </summary>
        private static float OutlineTarget(TargetEntry entry, Component target, int cullingMask)
        {
            Transform root = target.transform;
            GrabbableObject targetItem = target.GetComponentInParent<GrabbableObject>();
            bool targetIsPlayer = target is PlayerControllerB;
            bool forConverge = entry.Owner == ObjectiveOutlineOwner.Pity;
            float inheritedOpacity = 0f;
            CollectPrimaryLodRenderers(root); // fills LodManaged/LodPrimary for this root
            root.GetComponentsInChildren(false, RendererBuffer);
            for (int i = 0; i < RendererBuffer.Count; i++)
            {
                Renderer renderer = RendererBuffer[i];
                if (!IsEligible(renderer, cullingMask, targetItem, targetIsPlayer)) continue;
                if (Outlined.TryGetValue(renderer, out TargetEntry previous))
                {
                    if (!forConverge || previous.Owner != ObjectiveOutlineOwner.FirstSight) continue;
                    previous.Renderers.Remove(renderer);
                    if (previous.Opacity > inheritedOpacity) inheritedOpacity = previous.Opacity;
                }
                Outlined[renderer] = entry;
                entry.Renderers.Add(renderer);
            }
            RendererBuffer.Clear();
            LodManaged.Clear();
            LodPrimary.Clear();
            return inheritedOpacity;
        }

        /// <summary>
        /// Rejects particle, line and trail renderers, shadow-only renderers, layers the camera
        /// does not draw, and non-primary LOD renderers. It also rejects renderers under a
        /// ScanNodeProperties, under a player (unless the target is a player), or under a
        /// GrabbableObject other than the target's own.
        /// </summary>
        private static bool IsEligible(Renderer renderer, int cullingMask, GrabbableObject targetItem,
                                       bool targetIsPlayer)
        {
            if (renderer == null) return false;
            if (renderer is ParticleSystemRenderer || renderer is LineRenderer ||
                renderer is TrailRenderer) return false;
            if (renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) return false;
            // The layer bit must be set in the mask: a renderer on layer 8 needs bit 1<<8 = 256.
            if ((cullingMask & (1 << renderer.gameObject.layer)) == 0) return false;
            // Only the primary LOD of a LODGroup is outlined.
            if (LodManaged.Contains(renderer) && !LodPrimary.Contains(renderer)) return false;
            if (renderer.GetComponentInParent<ScanNodeProperties>() != null) return false;
            if (!targetIsPlayer && renderer.GetComponentInParent<PlayerControllerB>() != null) return false;
            GrabbableObject renderItem = renderer.GetComponentInParent<GrabbableObject>();
            // When the target is not inside an item, any renderer that sits under an item is
            // excluded.
            return renderItem == null || renderItem == targetItem;
        }

        /// <summary>
        /// Scans the enabled LODGroups on active objects under root. Every renderer listed in a
        /// group goes into LodManaged, and those of the first LOD level with at least one non-null
        /// renderer go into LodPrimary. If LOD0 lists only destroyed renderers, LOD1 becomes
        /// primary. Renderers of disabled groups are not marked, so they count as ordinary
        /// renderers.
        /// </summary>
        private static void CollectPrimaryLodRenderers(Transform root)
        {
            LodManaged.Clear();
            LodPrimary.Clear();
            root.GetComponentsInChildren(false, LodGroupBuffer);
            for (int g = 0; g < LodGroupBuffer.Count; g++)
            {
                LODGroup group = LodGroupBuffer[g];
                if (group == null || !group.enabled) continue;
                LOD[] lods = group.GetLODs();
                bool primaryClaimed = false;
                for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
                {
                    Renderer[] renderers = lods[lodIndex].renderers;
                    if (renderers == null) continue;
                    bool lodEligible = false;
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        Renderer renderer = renderers[r];
                        if (renderer == null) continue;
                        LodManaged.Add(renderer);
                        lodEligible = true;
                        if (!primaryClaimed) LodPrimary.Add(renderer);
                    }
                    primaryClaimed |= lodEligible;
                }
            }
            LodGroupBuffer.Clear();
        }
    }
}
