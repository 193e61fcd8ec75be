/*
 * Replaces a creature's visible body with a donor employee model that is driven by the creature's
 * own skeleton. TryAttach checks the donor prefab and maps each of its 68 bones to the live
 * Armature by hierarchy path. It then picks the host body renderers to hide, clones the prefab,
 * rebinds its two skinned meshes onto the live bones and discards the cloned skeleton. Every check
 * goes through Require, whose exception TryAttach catches in one place so that a failed step
 * restores renderer states and destroys what it created. The marker records the result, and
 * FilterVisibilityCache lets callers keep their renderer caches in line with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundyStrangerEmployeeRig
    {
        internal const string PrefabName = "ZENRIRIX_StrangerEmployee";
        internal const string RootName = "ZENRIRIX_StrangerEmployeeRoot";

        // Validates and builds the complete replacement before hiding the host's
        // body. On any failure the host's renderers are restored and everything
        // created here is destroyed again.
        internal static bool TryAttach(
            GameObject host,
            Animator animator,
            GameObject prefab,
            out BundyStrangerEmployeeMarker marker,
            out string failure)
        {
            // An existing marker with a live Root means the graft already happened; a marker whose
            // Root is gone is reused further down rather than added again.
            marker = host != null ? host.GetComponent<BundyStrangerEmployeeMarker>() : null;
            failure = null;
            if (marker != null && marker.Root != null) return true;

            // These are declared outside the try so the catch can roll back: root is what to
            // destroy, while replaced and enabledBefore are index-aligned so each original
            // renderer gets its own previous enabled flag back.
            GameObject root = null;
            var replaced = Array.Empty<Renderer>();
            var enabledBefore = Array.Empty<bool>();
            try
            {
                Require(host != null && animator != null && prefab != null,
                    "host, Animator or employee prefab is missing");
                var armature = animator.transform.Find("Armature");
                Require(armature != null, "the live canonical Armature is missing");
                var sourceArmature = prefab.transform.Find("Armature");
                Require(sourceArmature != null, "the employee donor Armature is missing");
                // Every descendant of the donor Armature counts as a bone, inactive ones included,
                // but the Armature itself does not.
                var bones = sourceArmature.GetComponentsInChildren<Transform>(true)
                    .Where(t => t != sourceArmature).ToArray();
                Require(bones.Length == 68,
                    "the employee donor must contain exactly 68 bones");

                // Map by full hierarchy path, never by leaf name.
                var liveBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
                foreach (var bone in bones)
                {
                    // The path is relative to the donor Armature, so Find on the live Armature
                    // looks up the same nesting; a leaf name alone could resolve to a like-named
                    // bone on another branch.
                    var path = RelativePath(sourceArmature, bone);
                    var live = armature.Find(path);
                    Require(live != null, $"missing canonical bone path: {path}");
                    // The dictionary is keyed by leaf name because renderer bones are remapped by
                    // name later, so two donor bones sharing a name would make that remap
                    // ambiguous.
                    Require(!liveBones.ContainsKey(bone.name), $"duplicate donor bone: {bone.name}");
                    liveBones.Add(bone.name, live);
                }
                Require(
                    liveBones.ContainsKey("pelvis") &&
                    liveBones.ContainsKey("head") &&
                    liveBones.ContainsKey("hand_l") &&
                    liveBones.ContainsKey("hand_r"),
                    "required canonical bones are missing");
                // No scripts, animators or colliders can ride into the host.
                foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                {
                    Require(component is Transform || component is SkinnedMeshRenderer,
                        "employee prefab contains an unexpected component: " +
                        (component != null ? component.GetType().Name : "missing script"));
                }

                // Replace only mesh renderers of the original body. Anything held
                // in the hands stays; colliders and bone subtrees are untouched.
                var canonical = new HashSet<Transform>(liveBones.Values);
                // A renderer is hidden if it is a skinned or plain mesh renderer, is not under
                // either hand bone, and either sits under the head bone or is skinned to at least
                // one mapped live bone; a mesh under hand_r is kept even when it is skinned to the
                // body.
                replaced = host.GetComponentsInChildren<Renderer>(true)
                    .Where(renderer =>
                    {
                        if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) return false;
                        var viaHand = renderer.transform.IsChildOf(liveBones["hand_l"]) ||
                            renderer.transform.IsChildOf(liveBones["hand_r"]);
                        if (viaHand) return false;
                        // Renderers under the head, or skinned to the canonical bones.
                        var viaBody = renderer.transform.IsChildOf(
                            liveBones["head"]);
                        var skinned = renderer as SkinnedMeshRenderer;
                        return viaBody || (skinned != null && skinned.bones.Any(bone =>
                            bone != null && canonical.Contains(bone)));
                    })
                    .ToArray();
                // At least one body renderer is needed, because replaced[0] supplies the layer and
                // rendering layer mask further down.
                Require(replaced.Length > 0, "no compatible original body renderers were found");
                enabledBefore = replaced.Select(r => r.enabled).ToArray();

                // The prefab is instantiated under the host in local space and deactivated at once
                // so the half-built body is never drawn.
                root = UnityEngine.Object.Instantiate(prefab, host.transform, false);
                root.name = RootName;
                root.SetActive(false);

                var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Only exactly two skinned meshes with these names are accepted; any other donor
                // layout fails before the host is changed.
                Require(
                    renderers.Length == 2 &&
                    renderers.Any(r => r.name.Equals("Stranger_v10_Body", StringComparison.Ordinal)) &&
                    renderers.Any(r => r.name.Equals("Stranger_v10_Head", StringComparison.Ordinal)),
                    "expected the two approved employee meshes");
                var clone = root.transform.Find("Armature");
                var layer = replaced[0].gameObject.layer;
                var mask = replaced[0].renderingLayerMask;

                foreach (var renderer in renderers)
                {
                    var mesh = renderer.sharedMesh;
                    // Bone i is deformed with bindposes[i], so each mesh needs vertices, 68 bones
                    // and one bind pose per bone.
                    Require(
                        mesh != null && mesh.vertexCount > 0 &&
                        renderer.bones.Length == 68 &&
                        mesh.bindposes.Length == renderer.bones.Length,
                        "invalid mesh or bindposes: " + renderer.name);
                    Require(
                        renderer.sharedMaterials.Length == mesh.subMeshCount &&
                        renderer.sharedMaterials.All(m => m != null && m.shader != null),
                        "missing material or shader: " + renderer.name);
                    // A renderer under the cloned Armature would be destroyed together with that
                    // skeleton below.
                    Require(!renderer.transform.IsChildOf(clone),
                        "renderer is nested inside the disposable donor skeleton");
                    // Bones are swapped by name for the live transforms in the same order, which
                    // keeps each bone index paired with its bind pose.
                    var remapped = renderer.bones.Select(bone =>
                    {
                        Require(bone != null && liveBones.ContainsKey(bone.name), "unmapped renderer bone");
                        return liveBones[bone.name];
                    }).ToArray();
                    renderer.bones = remapped;
                    // Bounds are rooted at the live pelvis, and updateWhenOffscreen keeps them
                    // recomputed as the live skeleton animates.
                    renderer.rootBone = liveBones["pelvis"];
                    renderer.updateWhenOffscreen = true;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    // Layer and rendering layer mask mirror the original body.
                    renderer.renderingLayerMask = mask;
                    renderer.enabled = true;
                }
                // Every object in the new root takes the first replaced renderer's layer, so it is
                // culled and lit like the body it stands in for.
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                    transform.gameObject.layer = layer;

                // Dispose the duplicate source skeleton only after every renderer
                // has moved to the canonical Armature.
                clone.gameObject.SetActive(false);
                // The clone is deactivated first because Destroy in play mode waits until the end
                // of the frame.
                DestroyOwned(clone.gameObject);
                // The marker is written and the original body hidden only after every check has
                // passed; activating the root in the same call shows the new body as the old one
                // goes away.
                marker = marker != null ? marker : host.AddComponent<BundyStrangerEmployeeMarker>();
                marker.Root = root;
                marker.Renderers = renderers;
                marker.ReplacedRenderers = replaced;
                foreach (var renderer in replaced) renderer.enabled = false;
                root.SetActive(true);
                return true;
            }
            catch (Exception exception)
            {
                // If the failure came before enabledBefore was filled, this loop does nothing,
                // since no renderer had been touched yet.
                for (var i = 0; i < enabledBefore.Length; i++)
                    if (replaced[i] != null) replaced[i].enabled = enabledBefore[i];
                if (root != null)
                {
                    root.SetActive(false);
                    DestroyOwned(root);
                }
                if (marker != null && marker.Root == root)
                {
                    marker.Root = null;
                    DestroyOwned(marker);
                }
                marker = null;
                failure = exception.Message;
                return false;
            }
        }

        // Merges the cached renderers with the additions and drops the replaced
        // body renderers, so the body is not shown twice. Never destroys anything.
        internal static T[] FilterVisibilityCache<T>(T[] cached, T[] additions, Renderer[] replaced) where T : Renderer
        {
            // For example, cached [A, B, null], additions [C, A] and replaced [B] yield A and C
            // once each; destroyed renderers compare equal to null in Unity and are dropped as
            // well.
            var hidden = new HashSet<Renderer>(replaced ?? Array.Empty<Renderer>());
            return (cached ?? Array.Empty<T>())
                .Concat(additions ?? Array.Empty<T>())
                .Where(renderer => renderer != null && !hidden.Contains(renderer))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Builds the slash-separated path from below root down to node; a node whose parent is B,
        /// whose parent in turn is root, yields "B/node".
        /// </summary>
        private static string RelativePath(Transform root, Transform node)
        {
            string path = node.name;
            while (node.parent != root)
            {
                node = node.parent;
                Require(node != null, "donor bone is outside its Armature");
                path = node.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Turns a failed check into an exception carrying the message, which the catch in
        /// TryAttach returns as the failure text.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode; outside play mode DestroyImmediate is used
        /// instead.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }

    /// <summary>
    /// A non-null Root marks a completed graft; Renderers holds the two rebound employee meshes and
    /// ReplacedRenderers the original body renderers disabled in their place.
    /// </summary>
    internal sealed class BundyStrangerEmployeeMarker : MonoBehaviour
    {
        internal GameObject Root;
        internal SkinnedMeshRenderer[] Renderers = Array.Empty<SkinnedMeshRenderer>();
        internal Renderer[] ReplacedRenderers = Array.Empty<Renderer>();
    }
}
