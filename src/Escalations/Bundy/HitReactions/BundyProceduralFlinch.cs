/*
 * Adds a hit flinch to up to three bones of an animated rig: spine_02, spine_03 and head, searched
 * under an "Armature" child or else under the animator's own transform. EnsureOn is the entry
 * point; it returns a component already under the root, or creates a host object and builds one.
 * Each found bone gets a child object with a BodyPartReactor. The spine and chest share one
 * profile, and the head uses its own. Flinch turns a hit's force and a scale into per-bone
 * intensities and triggers every reactor. OnDestroy releases the two runtime-created profiles.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.HitReactions
{
    /// <summary>
    /// Local-only procedural torso/head flinch layered on top of the normal animator pose.
    /// This deliberately does not touch AnimFall or full-body layering: Bundy can keep walking,
    /// attacking, and turning toward the camera while spine_02/spine_03/head react to incoming fire.
    /// </summary>
    internal sealed class BundyProceduralFlinch : MonoBehaviour
    {
        private const string HostObjectName = "BundyProceduralFlinch";
        private const string SpineBoneName = "spine_02";
        private const string ChestBoneName = "spine_03";
        private const string HeadBoneName = "head";

        private BodyPartReactor _spineReactor;
        private BodyPartReactor _chestReactor;
        private BodyPartReactor _headReactor;
        private ReactionProfile _spineProfile;
        private ReactionProfile _headProfile;
        private bool _built;

        internal bool IsBuilt => _built;

        /// <summary>
        /// The search includes inactive children. An existing component that failed to build
        /// returns null instead of being rebuilt, so a root without usable bones stays unbuilt.
        /// </summary>
        internal static BundyProceduralFlinch EnsureOn(Transform root, Animator animator)
        {
            if (root == null || animator == null)
            {
                return null;
            }

            BundyProceduralFlinch existing = root.GetComponentInChildren<BundyProceduralFlinch>(true);
            if (existing != null)
            {
                return existing.IsBuilt ? existing : null;
            }

            GameObject host = new GameObject(HostObjectName);
            host.transform.SetParent(root, false);
            BundyProceduralFlinch flinch = host.AddComponent<BundyProceduralFlinch>();
            // On a failed build, the host object and its unbuilt component are left under the
            // root.
            return flinch.Build(animator) ? flinch : null;
        }

        private bool Build(Animator animator)
        {
            Transform armature = FindChildRecursive(animator.transform, "Armature");
            Transform skeletonRoot = armature != null ? armature : animator.transform;

            Transform spine = FindChildRecursive(skeletonRoot, SpineBoneName);
            Transform chest = FindChildRecursive(skeletonRoot, ChestBoneName);
            Transform head = FindChildRecursive(skeletonRoot, HeadBoneName);

            // Any subset of the three bones is enough; a missing bone simply leaves its reactor
            // null.
            if (spine == null && chest == null && head == null)
            {
                return false;
            }

            // The head swings further on every axis than the torso, but for a shorter time (0.24 s
            // against 0.32 s).
            _spineProfile = BuildProfile(new Vector3(14f, 18f, 9f), 0.32f);
            _headProfile = BuildProfile(new Vector3(20f, 24f, 12f), 0.24f);

            _spineReactor = BuildReactor(SpineBoneName, spine, _spineProfile, 1f);
            // The chest shares the spine profile at 0.75 strength. Flinch overwrites every
            // reactor's intensity before each React, so these build-time values only hold until
            // the first hit.
            _chestReactor = BuildReactor(ChestBoneName, chest, _spineProfile, 0.75f);
            _headReactor = BuildReactor(HeadBoneName, head, _headProfile, 1f);
            _built = _spineReactor != null || _chestReactor != null || _headReactor != null;
            return _built;
        }

        private static ReactionProfile BuildProfile(Vector3 rotationStrengthDegrees, float duration)
        {
            ReactionProfile profile = ScriptableObject.CreateInstance<ReactionProfile>();
            // HideAndDontSave keeps the profile out of the hierarchy and out of scene unloads,
            // which is why OnDestroy must destroy it explicitly.
            profile.hideFlags = HideFlags.HideAndDontSave;
            profile.reactionDuration = duration;
            // At intensity 1, blend-in reaches full weight in about 1/16 s; blend-out at 5 per
            // second takes 0.2 s to fall from 1 to 0.
            profile.blendInSpeed = 16f;
            profile.blendOutSpeed = 5f;
            profile.blendCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            profile.rotationStrength = rotationStrengthDegrees;
            // Repeated hits restart the reaction instead of being ignored while one is active.
            profile.hitAcceptance = ReactionProfile.HitAcceptance.RestartTimer;
            return profile;
        }

        private BodyPartReactor BuildReactor(string boneName, Transform bone, ReactionProfile profile, float intensity)
        {
            if (bone == null)
            {
                return null;
            }

            GameObject reactorObject = new GameObject(boneName);
            // Reactors are parented under the host, not under their bone; they only hold a
            // reference to the bone they rotate.
            reactorObject.transform.SetParent(transform, false);

            BodyPartReactor reactor = reactorObject.AddComponent<BodyPartReactor>();
            reactor.bone = bone;
            reactor.profile = profile;
            reactor.intensityMultiplier = intensity;
            reactor.durationMultiplier = 1f;
            // The baseline is captured immediately from whatever pose the bone has at build time.
            reactor.CaptureBaseline();
            return reactor;
        }

        internal void Flinch(int force, Vector3 hitDirection, float intensityScale)
        {
            if (!_built)
            {
                return;
            }

            // Enemy damage is usually small; pellets/projectiles are not always bullets.
            float normalized = Mathf.Clamp(0.4f + 0.6f * (Mathf.Max(0, force) / 5f), 0.20f, 1f);
            // Force maps linearly, with negative force treated as 0: force 0 gives 0.4, force 2
            // gives 0.64, and force 5 or more gives 1. With intensityScale 1.5, force 2 then
            // yields 0.96.
            float finalIntensity = normalized * Mathf.Clamp(intensityScale, 0f, 3f);
            // A scale of zero or below triggers no reaction at all.
            if (finalIntensity <= 0f)
            {
                return;
            }

            ApplyReactor(_spineReactor, 1f * finalIntensity);
            ApplyReactor(_chestReactor, 0.75f * finalIntensity);
            ApplyReactor(_headReactor, 1f * finalIntensity);
        }

        private static void ApplyReactor(BodyPartReactor reactor, float intensity)
        {
            if (reactor == null)
            {
                return;
            }

            // Clamped to the reactor's 0..3 range; for example, a finalIntensity of 3 gives the
            // chest 2.25.
            reactor.intensityMultiplier = Mathf.Clamp(intensity, 0f, 3f);
            reactor.React();
        }

        /// <summary>
        /// A depth-first, case-insensitive search that returns the first match in child order. The
        /// root itself is never compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(child.name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                Transform nested = FindChildRecursive(child, name);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private void OnDestroy()
        {
            // The profiles come from CreateInstance, so no GameObject owns them and they must be
            // destroyed by hand.
            if (_spineProfile != null)
            {
                Destroy(_spineProfile);
            }

            if (_headProfile != null)
            {
                Destroy(_headProfile);
            }
        }
    }
}
