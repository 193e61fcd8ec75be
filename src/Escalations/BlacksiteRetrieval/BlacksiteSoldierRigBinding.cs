/*
 * Finds the soldier rig's named child objects under a root and checks that the prefab has
 * everything the soldier code relies on. TryBind gets or adds this component on the root and calls
 * Resolve. Resolve indexes every descendant Transform by name and looks up each required name,
 * which must appear exactly once. It then pulls the required components off those objects and
 * checks the Animator, the render bounds and two parenting rules. Every problem goes into one
 * list, so one pass reports all faults, joined into Failure, and IsValid is true only when that
 * list is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    [DisallowMultipleComponent]
    internal sealed class BlacksiteSoldierRigBinding : MonoBehaviour
    {
        /// <summary>
        /// Exact object names the rig must contain; lookups use ordinal comparison, so case and
        /// spelling must match the prefab exactly.
        /// </summary>
        internal const string VisualRootName = "BlacksiteVisualRoot";
        internal const string HeadAnchorName = "BlacksiteHeadAnchor";
        internal const string ChestAnchorName = "BlacksiteChestAnchor";
        internal const string PelvisAnchorName = "BlacksitePelvisAnchor";
        internal const string LeftHandAnchorName = "BlacksiteLeftHandAnchor";
        internal const string RightHandAnchorName = "BlacksiteRightHandAnchor";
        internal const string WeaponRootName = "BlacksiteWeaponRoot";
        internal const string MuzzleAnchorName = "BlacksiteMuzzleAnchor";
        internal const string CarryAnchorName = "BlacksiteHardDriveCarryAnchor";
        internal const string HitCapsuleName = "BlacksiteHitCapsule";
        internal const string VoiceSourceName = "BlacksiteVoiceAudioSource";
        internal const string WeaponSourceName = "BlacksiteWeaponAudioSource";
        internal const string FootstepSourceName = "BlacksiteFootstepAudioSource";
        internal const string HelmetLightName = "BlacksiteHelmetLight";
        internal const string MuzzleLightName = "BlacksiteMuzzleLight";
        internal const string MuzzleFlashName = "BlacksiteMuzzleFlashVisual";
        internal const string ImpactEffectName = "BlacksiteImpactEffect";
        internal const string MagazineName = "BlacksiteMagazineVisual";

        /// <summary>
        /// Resolve overwrites all of these on every call; each reference stays null when its
        /// binding is missing, duplicated or lacks the needed component.
        /// </summary>
        internal Transform VisualRoot { get; private set; }
        internal Animator Animator { get; private set; }
        internal Transform Head { get; private set; }
        internal Transform Chest { get; private set; }
        internal Transform Pelvis { get; private set; }
        internal Transform LeftHand { get; private set; }
        internal Transform RightHand { get; private set; }
        internal Transform WeaponRoot { get; private set; }
        internal Transform Muzzle { get; private set; }
        internal Transform CarryAnchor { get; private set; }
        internal CapsuleCollider HitCapsule { get; private set; }
        internal AudioSource VoiceSource { get; private set; }
        internal AudioSource WeaponSource { get; private set; }
        internal AudioSource FootstepSource { get; private set; }
        internal Light HelmetLight { get; private set; }
        internal Light MuzzleLight { get; private set; }
        internal Renderer MuzzleFlash { get; private set; }
        internal ParticleSystem ImpactEffect { get; private set; }
        internal Transform Magazine { get; private set; }
        internal bool IsValid { get; private set; }
        /// <summary>
        /// Empty when valid, otherwise every problem found in the last Resolve, separated by "; ".
        /// </summary>
        internal string Failure { get; private set; } = string.Empty;
        internal Renderer[] VisualRenderers { get; private set; }

        /// <summary>
        /// Name index used only during Resolve: the first Transform seen for each name, plus the
        /// set of names seen more than once. Both are emptied again before Resolve returns.
        /// </summary>
        private readonly Dictionary<string, Transform> _hierarchyByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private readonly HashSet<string> _duplicateNames = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A null root gives false, a null binding and the failure "soldier root is null".
        /// Otherwise the existing component is reused, which the attribute limits to one, so
        /// binding again re-resolves the same instance. The binding is handed back even when
        /// validation fails, so callers must check the result or IsValid.
        /// </summary>
        internal static bool TryBind(GameObject root, out BlacksiteSoldierRigBinding binding, out string failure)
        {
            using var timing = new MoonContractTimingScope("Soldier.Rig.Bind");
            binding = null;
            failure = "soldier root is null";
            if (root == null) return false;
            binding = root.GetComponent<BlacksiteSoldierRigBinding>();
            if (binding == null) binding = root.AddComponent<BlacksiteSoldierRigBinding>();
            bool resolved = binding.Resolve();
            failure = binding.Failure;
            return resolved;
        }

        /// <summary>
        /// Safe to call again; it rebuilds the index from the current hierarchy. A missing object
        /// only skips the checks that depend on it. For example, a missing hit capsule gives one
        /// "missing binding" message, and RequireComponent then returns null without adding a
        /// second message.
        /// </summary>
        internal bool Resolve()
        {
            var failures = new List<string>();
            CollectHierarchy();
            VisualRoot = RequireUnique(VisualRootName, failures);
            Head = RequireUnique(HeadAnchorName, failures);
            Chest = RequireUnique(ChestAnchorName, failures);
            Pelvis = RequireUnique(PelvisAnchorName, failures);
            LeftHand = RequireUnique(LeftHandAnchorName, failures);
            RightHand = RequireUnique(RightHandAnchorName, failures);
            WeaponRoot = RequireUnique(WeaponRootName, failures);
            Muzzle = RequireUnique(MuzzleAnchorName, failures);
            CarryAnchor = RequireUnique(CarryAnchorName, failures);
            // These objects are needed only for their components, which are fetched below after
            // the Animator checks.
            Transform hitCapsule = RequireUnique(HitCapsuleName, failures);
            Transform voiceSource = RequireUnique(VoiceSourceName, failures);
            Transform weaponSource = RequireUnique(WeaponSourceName, failures);
            Transform footstepSource = RequireUnique(FootstepSourceName, failures);
            Transform helmetLight = RequireUnique(HelmetLightName, failures);
            Transform muzzleLight = RequireUnique(MuzzleLightName, failures);
            Transform muzzleFlash = RequireUnique(MuzzleFlashName, failures);
            Transform impactEffect = RequireUnique(ImpactEffectName, failures);
            Magazine = RequireUnique(MagazineName, failures);

            // Includes inactive children; the first Animator found under the visual root is the
            // one that gets checked.
            Animator = VisualRoot != null ? VisualRoot.GetComponentInChildren<Animator>(true) : null;
            if (Animator == null)
            {
                failures.Add("visual root has no Animator");
            }
            else
            {
                // A non-human avatar passes only when its name is exactly "BlacksiteBatonAvatar";
                // a missing or invalid avatar always fails.
                if (Animator.avatar == null || !Animator.avatar.isValid || (!Animator.avatar.isHuman && Animator.avatar.name != "BlacksiteBatonAvatar"))
                    failures.Add("Animator avatar is missing or is not an approved soldier avatar");
                if (Animator.runtimeAnimatorController == null)
                    failures.Add("Animator controller is missing");
                // Root motion that is switched on is reported as a failure, not turned off here.
                if (Animator.applyRootMotion)
                    failures.Add("Animator root motion must be disabled");
            }

            HitCapsule = RequireComponent<CapsuleCollider>(hitCapsule, HitCapsuleName, failures);
            VoiceSource = RequireComponent<AudioSource>(voiceSource, VoiceSourceName, failures);
            WeaponSource = RequireComponent<AudioSource>(weaponSource, WeaponSourceName, failures);
            FootstepSource = RequireComponent<AudioSource>(footstepSource, FootstepSourceName, failures);
            HelmetLight = RequireComponent<Light>(helmetLight, HelmetLightName, failures);
            MuzzleLight = RequireComponent<Light>(muzzleLight, MuzzleLightName, failures);
            MuzzleFlash = RequireComponent<Renderer>(muzzleFlash, MuzzleFlashName, failures);
            ImpactEffect = RequireComponent<ParticleSystem>(impactEffect, ImpactEffectName, failures);

            // Includes inactive renderers. With no visual root this stays null and the bounds
            // check is skipped, because the missing root has already been reported.
            VisualRenderers = VisualRoot != null ? VisualRoot.GetComponentsInChildren<Renderer>(true) : null;
            if (VisualRenderers != null && !HasUsableBounds(VisualRenderers))
                failures.Add("visual render bounds are missing or collapsed");
            // IsChildOf is also true when both are the same Transform. Each parenting check is
            // skipped when either side is missing.
            if (Muzzle != null && WeaponRoot != null && !Muzzle.IsChildOf(WeaponRoot))
                failures.Add("muzzle anchor is not parented below the weapon root");
            if (CarryAnchor != null && LeftHand != null && !CarryAnchor.IsChildOf(LeftHand))
                failures.Add("hard-drive carry anchor is not parented below the left hand");

            IsValid = failures.Count == 0;
            Failure = IsValid ? string.Empty : string.Join("; ", failures);
            // Dropping the index means the component holds no extra Transform references once
            // Resolve has finished.
            _hierarchyByName.Clear();
            _duplicateNames.Clear();
            return IsValid;
        }

        private void CollectHierarchy()
        {
            using var timing = new MoonContractTimingScope("Soldier.Rig.CollectHierarchy");
            _hierarchyByName.Clear();
            _duplicateNames.Clear();
            // Includes inactive objects and the root itself. When a name repeats, the first
            // Transform keeps its entry and the name is marked as a duplicate, so RequireUnique
            // rejects it. Names that are not required may repeat freely.
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate == null) continue;
                if (_hierarchyByName.ContainsKey(candidate.name)) _duplicateNames.Add(candidate.name);
                else _hierarchyByName[candidate.name] = candidate;
            }
        }

        private Transform RequireUnique(string objectName, List<string> failures)
        {
            // The duplicate check comes first, so a repeated name reports only "appears more than
            // once", not also "missing".
            if (_duplicateNames.Contains(objectName))
            {
                failures.Add("binding '" + objectName + "' appears more than once");
                return null;
            }
            if (!_hierarchyByName.TryGetValue(objectName, out Transform target) || target == null)
            {
                failures.Add("missing binding '" + objectName + "'");
                return null;
            }
            return target;
        }

        /// <summary>
        /// A null target returns null with no message, since its missing binding is already in the
        /// list. The component must sit on that exact object; children are not searched.
        /// </summary>
        private static T RequireComponent<T>(Transform target, string bindingName, List<string> failures)
            where T : Component
        {
            if (target == null) return null;
            T component = target.GetComponent<T>();
            if (component == null) failures.Add("binding '" + bindingName + "' has no " + typeof(T).Name);
            return component;
        }

        /// <summary>
        /// Returns true as soon as one non-particle renderer has a size whose squared length
        /// exceeds 0.0001, meaning a diagonal longer than 0.01 units. A 0.005-unit cube gives 3 ×
        /// 0.000025 = 0.000075 and fails. Skinned meshes are measured by localBounds and other
        /// renderers by world bounds. An empty array, or one holding only particle renderers, gives
        /// false.
        /// </summary>
        private static bool HasUsableBounds(Renderer[] renderers)
        {
            using var timing = new MoonContractTimingScope("Soldier.Rig.Bounds");
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                Bounds bounds = renderer is SkinnedMeshRenderer skinned ? skinned.localBounds : renderer.bounds;
                if (bounds.size.sqrMagnitude > 0.0001f) return true;
            }
            return false;
        }
    }
}
