/*
 * Dresses the stranger for the vanilla-friendly mode. ApplyToInstance first tries the employee
 * body graft. Only if that fails does it build a shell under the head bone, align it to the head's
 * bind pose, parent a sack prefab into it, strip the sack's colliders, match the body's layer and
 * hide hair renderers. A sack marker on the shell makes repeat calls return early and records the
 * hair it hid. Any exception on the sack path destroys the shell and leaves the original body
 * bare-headed, and the returned value tells the caller which look was applied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Escalations.Bundy
{
    // Vanilla-friendly presentation for the stranger: the employee body or,
    // failing that, a sack on the head over the original body.
    internal static class BundyStrangerSack
    {
        internal const string AttachmentRootName = "ZENRIRIX_StrangerSackRoot";
        private const string ArmatureName = "Armature";
        private const string HeadBoneName = "head";

        /// <summary>
        /// A missing config or a missing entry counts as enabled.
        /// </summary>
        internal static bool Enabled => BundyPlugin.ModConfig?.VanillaFriendlyStranger?.Value ?? true;

        // Voicelines are muted whenever the vanilla-friendly stranger is enabled.
        internal static bool VoicelinesMuted => Enabled;

        internal static BundyStrangerPresentation ApplyToInstance(BundyAIBase instance)
        {
            if (instance == null || !Enabled) return BundyStrangerPresentation.OriginalBody;
            // Body first; the sack below is the fallback.
            if (BundyStrangerEmployee.TryApplyToInstance(instance))
                return BundyStrangerPresentation.EmployeeBody;
            // The shell is held outside the try so the catch can destroy a partly built one.
            GameObject shell = null;
            try
            {
                // A sack left by an earlier call is reported as such, and no second sack is built.
                if (instance.GetComponentInChildren<BundyStrangerSackMarker>(true) != null)
                    return BundyStrangerPresentation.SackOverOriginalBody;
                var head = ResolveHeadBone(instance);
                if (head == null)
                {
                    BundyPlugin.Log?.LogWarning(
                        "[Bundy] Vanilla-friendly sack skipped: no 'head' bone was found on this instance, " +
                        "so he stays bare-headed. Voicelines are still muted.");
                    return BundyStrangerPresentation.OriginalBody;
                }

                shell = new GameObject(AttachmentRootName);
                var marker = shell.AddComponent<BundyStrangerSackMarker>();
                // The shell is parented without keeping world position and reset to identity, so
                // it starts exactly on the head bone before any bind-pose offset.
                shell.transform.SetParent(head, false);
                shell.transform.localPosition = UnityEngine.Vector3.zero;
                shell.transform.localRotation = UnityEngine.Quaternion.identity;
                shell.transform.localScale = UnityEngine.Vector3.one;
                var bodyLayer = ResolveBodyLayer(instance);
                shell.layer = bodyLayer;

                // Place the shell at the head bone's bind pose when a skinned mesh
                // carries the head bone; otherwise it stays at identity in bone space.
                var placement = ApplyBindPoseToRoot(instance, head, shell.transform)
                    ? "bind pose (mesh space)"
                    : "identity (bone space; no skinned mesh carried the head bone)";
                // The prefab keeps its own local transform under the shell, so its offset is
                // relative to the bind-pose frame.
                var sack = UnityEngine.Object.Instantiate(Bundy.BundyAssetSet.SackPrefab, shell.transform, false);
                sack.name = "ZENRIRIX_StrangerSack";
                // This runs after instantiation so that the sack's colliders, layers and shadow
                // flags are the ones adjusted.
                PrepareRenderers(shell, bodyLayer);
                // HideHair runs after the sack exists and skips anything under the marker, so the
                // sack's own renderers are never hidden.
                marker.HiddenHair = HideHair(instance);
                BundyPlugin.Log?.LogInfo(
                    $"[Bundy] Vanilla-friendly sack attached to '{head.name}': prefab '{sack.name}', " +
                    $"placement={placement}, hairRenderersHidden={marker.HiddenHair?.Length ?? 0}, layer={bodyLayer}.");
                return BundyStrangerPresentation.SackOverOriginalBody;
            }
            catch (Exception exception)
            {
                if (shell != null) UnityEngine.Object.Destroy(shell);
                BundyPlugin.Log?.LogWarning(
                    $"[Bundy] Vanilla-friendly sack failed to attach; he stays bare-headed. {exception.GetType().Name}: {exception.Message}");
                return BundyStrangerPresentation.OriginalBody;
            }
        }

        private static UnityEngine.Transform ResolveHeadBone(BundyAIBase instance)
        {
            // The lookup order is: a "head" under an Armature below the animator (or under the
            // animator itself), then anywhere under the instance, then the Head bone of a human
            // avatar.
            var animator = instance.creatureAnimator ?? instance.GetComponentInChildren<UnityEngine.Animator>(true);
            var modelRoot = instance.transform;
            if (animator != null)
            {
                modelRoot = FindChildRecursive(animator.transform, ArmatureName) ?? animator.transform;
            }
            var head = FindChildRecursive(modelRoot, HeadBoneName) ?? FindChildRecursive(instance.transform, HeadBoneName);
            if (head == null && animator != null && animator.avatar != null && animator.avatar.isHuman)
            {
                head = animator.GetBoneTransform(UnityEngine.HumanBodyBones.Head);
            }
            return head;
        }

        /// <summary>
        /// Among skinned meshes whose bones include head and whose bone and bind-pose counts match,
        /// the one with the most bones is chosen, and ties keep the first found. The bind pose maps
        /// mesh space into head-bone space, so copying its translation (column 3), rotation and
        /// scale into the shell's local transform puts the shell at the mesh origin as seen from
        /// the bound head.
        /// </summary>
        private static bool ApplyBindPoseToRoot(BundyAIBase instance, UnityEngine.Transform head, UnityEngine.Transform root)
        {
            var renderers = instance.GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            UnityEngine.SkinnedMeshRenderer source = null;
            var boneIndex = -1;
            foreach (var renderer in renderers)
            {
                if (renderer == null || renderer.sharedMesh == null) continue;
                var bones = renderer.bones;
                var bindposes = renderer.sharedMesh.bindposes;
                if (bones == null || bindposes == null || bones.Length != bindposes.Length) continue;
                var index = Array.IndexOf(bones, head);
                if (index < 0) continue;
                if (source == null || bones.Length > source.bones.Length)
                {
                    source = renderer;
                    boneIndex = index;
                }
            }
            if (source == null) return false;
            var matrix = source.sharedMesh.bindposes[boneIndex];
            root.localPosition = matrix.GetColumn(3);
            root.localRotation = matrix.rotation;
            root.localScale = matrix.lossyScale;
            return true;
        }

        /// <summary>
        /// Colliders removed with Destroy disappear at the end of the frame; the layer is set on
        /// every object so the whole sack renders with the body.
        /// </summary>
        private static void PrepareRenderers(UnityEngine.GameObject root, int layer)
        {
            foreach (var collider in root.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                UnityEngine.Object.Destroy(collider);
            }
            foreach (var transform in root.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                transform.gameObject.layer = layer;
            }
            foreach (var renderer in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
        }

        /// <summary>
        /// Uses the layer of the first skinned mesh found under the instance, falling back to the
        /// instance's own layer.
        /// </summary>
        private static int ResolveBodyLayer(BundyAIBase instance)
        {
            var renderer = instance.GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            return renderer != null ? renderer.gameObject.layer : instance.gameObject.layer;
        }

        // Hair/scalp renderers would show through the sack, so enabled ones are
        // disabled and recorded on the marker. Matched by material name, never
        // touching the sack's own renderers.
        private static UnityEngine.Renderer[] HideHair(BundyAIBase instance)
        {
            var hidden = new System.Collections.Generic.List<UnityEngine.Renderer>();
            foreach (var renderer in instance.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                if (renderer == null) continue;
                // Never touch the sack's own renderers.
                if (renderer.GetComponentInParent<BundyStrangerSackMarker>() != null) continue;
                var isHair = false;
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    if (material.name.IndexOf("Hair_Transparency", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        material.name.IndexOf("Scalp_Transparency", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        isHair = true;
                        break;
                    }
                }
                if (!isHair) continue;
                // Only renderers this call turned off are recorded, so the list never includes
                // hair that was already hidden.
                if (!renderer.enabled) continue; // already off; not recorded.
                renderer.enabled = false;
                hidden.Add(renderer);
            }
            return hidden.ToArray();
        }

        /// <summary>
        /// Searches depth-first with children in index order and returns the first match; the
        /// parent itself is never compared.
        /// </summary>
        private static UnityEngine.Transform FindChildRecursive(UnityEngine.Transform parent, string childName)
        {
            if (parent == null) return null;
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (string.Equals(child.name, childName, StringComparison.Ordinal)) return child;
                var nested = FindChildRecursive(child, childName);
                if (nested != null) return nested;
            }
            return null;
        }
    }

    /// <summary>
    /// The presence of this marker under the instance is the sack-attached flag that
    /// ApplyToInstance and HideHair check.
    /// </summary>
    internal sealed class BundyStrangerSackMarker : MonoBehaviour
    {
        // Hair-layer Renderers disabled when the sack attached.
        internal UnityEngine.Renderer[] HiddenHair;
    }
}
