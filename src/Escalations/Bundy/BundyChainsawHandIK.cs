/*
 * Post-animation pass on a character rig, run from LateUpdate after the Animator has posed the
 * bones. It turns the neck and head toward a chase point or the walking direction, and can push
 * both upper arms outward. When genericTwoBoneGrip is set, it also solves a two-bone right-arm IK
 * toward a target transform. Bones, target and prop are found by name search and cached in fields,
 * with humanoid-avatar fallbacks. The animator state is classified once per frame from clip names,
 * and that category decides which passes run and at what weight. Smoothed values (head correction,
 * head gate, attack blend) carry across frames.
 */
using System;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.AI;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy
{
    public class BundyChainsawHandIK : MonoBehaviour
    {
        /// <summary>
        /// Category values used across the class. None means no usable clip info. Blocked means
        /// clips were present but none were recognized, or there is no Animator. Locomotion and
        /// BasicAttack come from clip-name matching in ClassifyClipName.
        /// </summary>
        private const int IkCategoryNone = 0;
        private const int IkCategoryBlocked = 1;
        private const int IkCategoryLocomotion = 2;
        private const int IkCategoryBasicAttack = 3;

        public Animator animator;
        public Transform rightHandTarget;
        public Transform chainsawProp;

        [Header("Canonical generic rig")]
        public bool genericTwoBoneGrip;

        public bool disableBasicAttackIK;
        /// <summary>
        /// Grip position weight used in the locomotion category. Its default of 0 makes the grip
        /// solve return early until a value is set.
        /// </summary>
        [Range(0f, 1f)]
        public float rightHandPositionWeight;
        [Range(0f, 1f)]
        public float rightHandRotationWeight;
        [Range(0f, 1f)]
        public float basicAttackPositionWeight;
        /// <summary>
        /// During the basic-attack category, the grip weight lerps from basicAttackPositionWeight
        /// to this peak as _basicAttackIkBlend rises from 0 to 1.
        /// </summary>
        [Range(0f, 1f)]
        public float basicAttackPeakPositionWeight = 0.72f;
        [Range(0f, 1f)]
        public float basicAttackRotationWeight;
        [Range(0f, 1f)]
        public float basicAttackPeakRotationWeight = 0.45f;
        /// <summary>
        /// Time for _basicAttackIkBlend to travel the whole 0..1 range, floored at 0.01 s in
        /// UpdateBasicAttackBlend.
        /// </summary>
        public float basicAttackBlendSeconds = 0.12f;

        /// <summary>
        /// When false, classification always reports locomotion, so the locomotion grip weight and
        /// head aim apply in every animator state.
        /// </summary>
        public bool stateGatedIK = true;

        /// <summary>
        /// Written into the target's localPosition each frame, but only when
        /// overrideAnimatedRightHandTarget is true.
        /// </summary>
        public Vector3 rightHandTargetLocalAnchor = new Vector3(0.0689f, 0.1238f, -0.2321f);

        public bool overrideAnimatedRightHandTarget = false;

        /// <summary>
        /// Static, so one switch disables the pass on every instance. Each instance logs the early
        /// exit once, through _loggedDisabled.
        /// </summary>
        public static bool DiagnosticDisableAllIK = false;


        private bool _warnedMissingSetup;
        private Transform _rightHandBone;
        private Transform _leftHandBone;
        private Transform _rightUpperArmBone;
        private Transform _rightLowerArmBone;
        private Transform _leftUpperArmBone;
        private BundyAIBase _ai;
        private NavMeshAgent _agent;
        private Transform _neckBone;
        private Transform _headBone;
        /// <summary>
        /// Set only when a head bone is found, so the search repeats each frame until it succeeds.
        /// </summary>
        private bool _headBonesResolved;
        /// <summary>
        /// Aim correction kept in the head bone's own frame and smoothed from frame to frame.
        /// </summary>
        private Quaternion _smoothedHeadAimLocalCorrection = Quaternion.identity;
        /// <summary>
        /// Gate that fades the whole head correction in and out. It starts at 1.
        /// </summary>
        private float _headAimBlend = 1f;
        private const float HeadAimGateSmoothingSeconds = 0.2f;
        private const float HeadAimYawFadeDegrees = 20f;
        private const float HeadAimMovementSpeedThreshold = 0.1f;
        /// <summary>
        /// Axis in the head bone's local space that is taken as its current look direction, mostly
        /// along local -Y.
        /// </summary>
        private static readonly Vector3 HeadLocalLookAxis = new Vector3(0.02f, -1f, 0f).normalized;

        private void Reset()
        {
            animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Early resolution of the Animator, target, prop and bones. LateUpdate repeats the same
        /// lookups each frame, so anything not found yet here can still be picked up later.
        /// </summary>
        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponent<Animator>();
            }

            if (rightHandTarget == null)
            {
                rightHandTarget = FindChildRecursive(transform, "BundyChainsaw_RightHandIKTarget");
            }

            ResolveChainsawProp();
            ResolveRightHandBone();
            ResolveLeftHandBone();
            ResolveHeadBones();
        }

        /// <summary>
        /// The AI is searched on this object and its parents. The NavMeshAgent is taken only from
        /// the AI's own GameObject, so there is no agent without an AI.
        /// </summary>
        private void ResolveAiAndAgent()
        {
            if (_ai == null)
            {
                _ai = GetComponentInParent<BundyAIBase>();
            }

            if (_agent == null && _ai != null)
            {
                _agent = _ai.GetComponent<NavMeshAgent>();
            }
        }

        /// <summary>
        /// Adds a yaw/pitch-limited look correction on top of the animated head pose, in locomotion
        /// only. The look target is the AI chase point, or one unit ahead along the horizontal
        /// agent velocity. The correction is faded near the yaw limit, smoothed, gated by
        /// _headAimBlend, then split between neck and head.
        /// </summary>
        private void ApplyGenericHeadAim()
        {
            ResolveHeadBones();

            if (animator == null || _headBone == null)
            {
                return;
            }

            ResolveAiAndAgent();

            var ikCategory = ResolveCurrentIkCategory();
            // A missing config leaves aiming enabled.
            bool eligibleForAim = BundyPlugin.ModConfig?.ChainsawHeadAimEnabled?.Value ?? true;
            eligibleForAim = eligibleForAim && ikCategory == IkCategoryLocomotion;
            bool hasLookTarget = false;
            var lookPoint = Vector3.zero;

            if (eligibleForAim)
            {
                if (_ai != null && _ai.TryGetChaseLookAtPoint(out lookPoint))
                {
                    hasLookTarget = true;
                }
                else
                {
                    // Non-chase locomotion still benefits from looking where he is heading.
                    var forward = _agent != null && _agent.enabled
                        ? _agent.velocity
                        : Vector3.zero;
                    forward.y = 0f;
                    // The speed threshold is compared squared. A velocity of (0.05, 0, 0.05) has
                    // sqrMagnitude 0.005, below 0.01, so there is no look target and the head
                    // keeps its animated pose.
                    if (forward.sqrMagnitude >= HeadAimMovementSpeedThreshold * HeadAimMovementSpeedThreshold)
                    {
                        lookPoint = _headBone.position + forward.normalized;
                        hasLookTarget = true;
                    }
                }
            }

            var originalHeadRotation = _headBone.rotation;
            var targetHeadAimCorrection = Quaternion.identity;
            // Stays 0 without a look target, so the target correction stays identity and the
            // smoothed correction eases back to identity.
            float yawFade = 0f;

            if (eligibleForAim && hasLookTarget)
            {
                var toLook = lookPoint - _headBone.position;
                if (toLook.sqrMagnitude > 0.000001f)
                {
                    var targetDirection = toLook.normalized;

                    // Yaw is measured from the rig's horizontal forward. If that is vertical, the
                    // AI's forward is used, then world forward.
                    var baseForward = animator.transform != null
                        ? animator.transform.forward
                        : Vector3.forward;
                    // Horizontal forward basis only.
                    baseForward.y = 0f;
                    if (baseForward.sqrMagnitude < 0.000001f && _ai != null)
                    {
                        baseForward = _ai.transform.forward;
                        baseForward.y = 0f;
                    }
                    if (baseForward.sqrMagnitude < 0.000001f)
                    {
                        baseForward = Vector3.forward;
                    }
                    baseForward.Normalize();

                    // Clamp turn intent in yaw/pitch.
                    var planarToLook = Vector3.ProjectOnPlane(targetDirection, Vector3.up);
                    // Signed yaw about world up: a target directly to the right gives +90, one to
                    // the left gives -90.
                    var clampedYaw = planarToLook.sqrMagnitude > 0.000001f
                        ? Vector3.SignedAngle(baseForward, planarToLook.normalized, Vector3.up)
                        : 0f;
                    // Elevation of the target above the horizontal plane. The magnitude floor
                    // avoids division by zero when looking straight up or down.
                    var rawPitch = Mathf.Atan2(targetDirection.y, Mathf.Max(planarToLook.magnitude, 0.0001f)) * Mathf.Rad2Deg;

                    float yawLimit = Mathf.Clamp(BundyPlugin.ModConfig?.ChainsawHeadAimYawClampDegrees?.Value ?? 60f, 0f, 120f);
                    float pitchLimit = Mathf.Clamp(BundyPlugin.ModConfig?.ChainsawHeadAimPitchClampDegrees?.Value ?? 25f, 0f, 60f);
                    // Fade over the last 20 degrees before the yaw limit. With a limit of 60, a
                    // yaw of 30 gives 1, a yaw of 50 gives 0.5, and 60 or more gives 0, so targets
                    // far behind get no correction. With a limit of 0 the fade is always 0.
                    yawFade = 1f - Mathf.InverseLerp(yawLimit - HeadAimYawFadeDegrees, yawLimit, Mathf.Abs(clampedYaw));
                    var limitedYaw = Mathf.Clamp(clampedYaw, -yawLimit, yawLimit);
                    var limitedPitch = Mathf.Clamp(rawPitch, -pitchLimit, pitchLimit);

                    // World-space aim direction: base forward turned by the limited yaw, then
                    // tilted by the limited pitch.
                    var clampedYawDir = Quaternion.AngleAxis(limitedYaw, Vector3.up) * baseForward;
                    var pitchRadians = limitedPitch * Mathf.Deg2Rad;
                    var targetLocalDirection = (clampedYawDir * Mathf.Cos(pitchRadians) + Vector3.up * Mathf.Sin(pitchRadians)).normalized;

                    // Preserve the head bone's actual lateral lean. Rotate only within the
                    // horizontal plane, then adjust only the vertical component to reach the
                    // target pitch.
                    var currentLocalDirection = (originalHeadRotation * HeadLocalLookAxis).normalized;
                    var currentPlanar = Vector3.ProjectOnPlane(currentLocalDirection, Vector3.up);
                    var targetPlanar = Vector3.ProjectOnPlane(targetLocalDirection, Vector3.up);
                    // Yaw needed to bring the head's horizontal look direction onto the target's.
                    // It stays 0 if either one is vertical.
                    var localYawDegrees = 0.0f;
                    if (currentPlanar.sqrMagnitude > 0.000001f
                        && targetPlanar.sqrMagnitude > 0.000001f)
                    {
                        localYawDegrees = Vector3.SignedAngle(
                            currentPlanar.normalized,
                            targetPlanar.normalized,
                            Vector3.up);
                    }

                    var localYawRotation = Quaternion.AngleAxis(localYawDegrees, Vector3.up);
                    var actualLocalDirection =
                        (localYawRotation * currentLocalDirection).normalized;
                    var actualPlanar = Vector3.ProjectOnPlane(actualLocalDirection, Vector3.up);
                    // Pitch of the head's look direction after the yaw, so that only the remaining
                    // vertical difference is applied below.
                    var actualPitch = Mathf.Atan2(
                        actualLocalDirection.y,
                        Mathf.Max(actualPlanar.magnitude, 0.0001f)) * Mathf.Rad2Deg;
                    // Pitch still needed, as target elevation minus current elevation.
                    var pitchDegrees = Mathf.Atan2(
                        targetLocalDirection.y,
                        Mathf.Max(targetPlanar.magnitude, 0.0001f)) * Mathf.Rad2Deg
                        - actualPitch;
                    // Horizontal axis at right angles to the yawed facing. Rotating about it by
                    // the negated pitch difference raises the look direction for a positive
                    // difference.
                    var localSlerpAxis = actualPlanar.sqrMagnitude > 0.000001f
                        ? Vector3.Cross(Vector3.up, actualPlanar.normalized)
                        : Vector3.Cross(Vector3.up, baseForward);
                    if (localSlerpAxis.sqrMagnitude < 0.000001f)
                    {
                        localSlerpAxis = Vector3.right;
                    }
                    localSlerpAxis.Normalize();

                    // Pitch corrects the lean instead of replacing it with a vertical-plane
                    // from-to rotation that also introduces roll.
                    var localCorrectionRotation =
                        Quaternion.AngleAxis(-pitchDegrees, localSlerpAxis) * localYawRotation;

                    // Convert the world correction into a local-space post-offset at the head.
                    targetHeadAimCorrection = Quaternion.Inverse(originalHeadRotation)
                        * localCorrectionRotation
                        * originalHeadRotation;
                    // Scales the correction by yawFade, so it shrinks to nothing as the yaw nears
                    // the limit.
                    targetHeadAimCorrection = Quaternion.Slerp(
                        Quaternion.identity,
                        targetHeadAimCorrection,
                        yawFade);
                }
            }

            var deltaTime = Mathf.Max(0f, Time.deltaTime);
            // The correction is only updated while eligible. Otherwise the last value is held
            // while _headAimBlend fades it out, which avoids a snap.
            if (eligibleForAim)
            {
                var aimSmooth = Mathf.Clamp(
                    BundyPlugin.ModConfig?.ChainsawHeadAimSmoothingSeconds?.Value ?? HeadAimGateSmoothingSeconds,
                    0.01f,
                    2f);
                // Exponential smoothing. At 60 fps with 0.2 s, each frame moves about 8% of the
                // way to the target.
                _smoothedHeadAimLocalCorrection = Quaternion.Slerp(
                    _smoothedHeadAimLocalCorrection,
                    targetHeadAimCorrection,
                    DampingAlpha(deltaTime, aimSmooth));
            }

            _headAimBlend = Mathf.Lerp(
                _headAimBlend,
                eligibleForAim ? 1f : 0f,
                DampingAlpha(deltaTime, HeadAimGateSmoothingSeconds));
            // Snaps near-0 and near-1 values so that the lerp settles exactly.
            if (_headAimBlend < 0.0001f)
            {
                _headAimBlend = 0f;
            }
            else if (_headAimBlend > 0.9999f)
            {
                _headAimBlend = 1f;
            }

            // Smoothed blend-in/blend-out keeps the transition out of and back into aiming smooth.
            var blendedLocalAimCorrection = Quaternion.Slerp(
                Quaternion.identity,
                _smoothedHeadAimLocalCorrection,
                _headAimBlend);
            // Converts the head-local correction back to world space using this frame's animated
            // head rotation. Applying it as a pre-multiply then rotates by the world correction.
            var worldLocalAimRotation = originalHeadRotation
                * blendedLocalAimCorrection
                * Quaternion.Inverse(originalHeadRotation);

            // The neck rotation also carries the head, since the head is a child. Both shares use
            // the same rotation, and the head's rotation is read after the neck change, so 0.35
            // plus 0.65 add up to exactly the full correction at the head.
            const float neckAimWeight = 0.35f;
            const float headAimWeight = 0.65f;

            if (_neckBone != null)
            {
                _neckBone.rotation = Quaternion.Slerp(
                    Quaternion.identity,
                    worldLocalAimRotation,
                    neckAimWeight) * _neckBone.rotation;
                _headBone.rotation = Quaternion.Slerp(
                    Quaternion.identity,
                    worldLocalAimRotation,
                    headAimWeight) * _headBone.rotation;
            }
            else
            {
                _headBone.rotation = worldLocalAimRotation * _headBone.rotation;
            }
        }

        /// <summary>
        /// Frame-rate-independent smoothing factor, 1 - exp(-dt / tc). For example, dt 0.0167 and
        /// tc 0.2 give about 0.08. It returns 0 for a non-positive dt so that nothing moves.
        /// </summary>
        private static float DampingAlpha(float deltaTime, float timeConstant)
        {
            if (deltaTime <= 0f)
            {
                return 0f;
            }

            return 1f - Mathf.Exp(-deltaTime / Mathf.Max(0.0001f, timeConstant));
        }

        /// <summary>
        /// Searches under an "Armature" child when one exists, otherwise under the animator's whole
        /// hierarchy. Humanoid avatar bones are the fallback for either bone.
        /// </summary>
        private void ResolveHeadBones()
        {
            if (_headBonesResolved || animator == null)
            {
                return;
            }

            var armature = FindChildRecursive(animator.transform, "Armature");
            var root = armature != null ? armature : animator.transform;
            _neckBone = FindChildRecursive(root, "neck_01");
            _headBone = FindChildRecursive(root, "head");
            if (_headBone == null && animator.avatar != null && animator.avatar.isHuman)
            {
                _headBone = animator.GetBoneTransform(HumanBodyBones.Head);
            }
            if (_neckBone == null && animator.avatar != null && animator.avatar.isHuman)
            {
                _neckBone = animator.GetBoneTransform(HumanBodyBones.Neck);
            }

            _headBonesResolved = _headBone != null;
        }

        /// <summary>
        /// Runs each frame in a fixed order: head aim first, so it works even without a hand
        /// target; then target, prop and bone resolution; then the elbow push, so that the grip
        /// solver starts from the pushed pose; then the grip solve.
        /// </summary>
        private void LateUpdate()
        {
            if (DiagnosticDisableAllIK)
            {
                if (!_loggedDisabled)
                {
                    _loggedDisabled = true;
                    LogIkWarning("[BundyIK] EARLY_EXIT: DiagnosticDisableAllIK=true (generic LateUpdate path)");
                }
                return;
            }

            if (animator == null)
            {
                animator = GetComponent<Animator>();
            }

            if (animator == null)
            {
                WarnMissingSetupOnce();
                return;
            }

            ApplyGenericHeadAim();

            if (rightHandTarget == null)
            {
                rightHandTarget = FindChildRecursive(transform, "BundyChainsaw_RightHandIKTarget");
            }

            ResolveChainsawProp();
            RestoreCanonicalTargetAnchor();
            ResolveRightHandBone();
            ResolveLeftHandBone();
            ApplyElbowsOutOffset();

            if (rightHandTarget == null)
            {
                WarnMissingSetupOnce();
                return;
            }

            if (genericTwoBoneGrip)
            {
                ApplyGenericTwoBoneGrip();
                return;
            }

            // With genericTwoBoneGrip off, no grip solve runs. The one-time setup warning is
            // logged unless the config flag is set.
            if (!(BundyPlugin.ModConfig?.ChainsawDisableGenericGripSolver?.Value ?? false))
            {
                WarnMissingSetupOnce();
            }
            return;

        }

        /// <summary>
        /// Cached after the first success. The lookup order is the "hand_r" bone under Armature,
        /// then the humanoid RightHand bone, then two other naming conventions searched under this
        /// object.
        /// </summary>
        private void ResolveRightHandBone()
        {
            if (_rightHandBone != null || animator == null)
            {
                return;
            }

            var armature = FindChildRecursive(animator.transform, "Armature");
            if (armature != null)
            {
                _rightHandBone = FindChildRecursive(armature, "hand_r");
            }

            if (_rightHandBone == null && animator.avatar != null && animator.avatar.isHuman)
            {
                _rightHandBone = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }

            if (_rightHandBone == null)
            {
                _rightHandBone = FindChildRecursive(transform, "mixamorig:RightHand");
            }

            if (_rightHandBone == null)
            {
                _rightHandBone = FindChildRecursive(transform, "CC_Base_R_Hand");
            }
        }

        private void ResolveLeftHandBone()
        {
            if (_leftHandBone != null || animator == null)
            {
                return;
            }

            var armature = FindChildRecursive(animator.transform, "Armature");
            if (armature != null)
            {
                _leftHandBone = FindChildRecursive(armature, "hand_l");
            }

            if (_leftHandBone == null && animator.avatar != null && animator.avatar.isHuman)
            {
                _leftHandBone = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            }

            if (_leftHandBone == null)
            {
                _leftHandBone = FindChildRecursive(transform, "mixamorig:LeftHand");
            }

            if (_leftHandBone == null)
            {
                _leftHandBone = FindChildRecursive(transform, "CC_Base_L_Hand");
            }
        }

        /// <summary>
        /// The chainsaw prop is looked for first among the target's ancestors, including the target
        /// itself, then below this object.
        /// </summary>
        private void ResolveChainsawProp()
        {
            if (chainsawProp != null)
            {
                return;
            }

            chainsawProp = FindAncestorNamed(rightHandTarget, "BundyProp_Chainsaw");
            if (chainsawProp == null)
            {
                chainsawProp = FindChildRecursive(transform, "BundyProp_Chainsaw");
            }
        }

        /// <summary>
        /// Forces the target back to the fixed local anchor, replacing whatever animated position
        /// it has.
        /// </summary>
        private void RestoreCanonicalTargetAnchor()
        {
            if (!overrideAnimatedRightHandTarget || rightHandTarget == null)
            {
                return;
            }

            rightHandTarget.localPosition = rightHandTargetLocalAnchor;
        }

        /// <summary>
        /// Rotate both upper-arm bones a constant angle around the rig's forward
        /// axis before the grip IK pass runs, pushing both elbows outward by the
        /// configured degrees. Only applied during locomotion; skipped if the
        /// upper-arm bones can't be resolved.
        /// </summary>
        private void ApplyElbowsOutOffset()
        {
            // A missing config gives 0, and anything under 0.01 degrees in magnitude skips the
            // pass.
            var elbowsOutDeg = BundyPlugin.ModConfig?.ChainsawArmElbowsOutDegrees?.Value ?? 0f;
            if (Mathf.Abs(elbowsOutDeg) < 0.01f || animator == null)
            {
                return;
            }

            if (ResolveCurrentIkCategory() != IkCategoryLocomotion)
            {
                return;
            }

            ResolveGenericRightArmChain();
            ResolveLeftUpperArm();

            if (_rightUpperArmBone == null && _leftUpperArmBone == null)
            {
                return;
            }

            // Both bones turn about the rig's forward axis, with opposite signs, so that the push
            // is mirrored left and right.
            var rigForward = animator.transform.forward;
            if (_rightUpperArmBone != null)
            {
                _rightUpperArmBone.rotation = Quaternion.AngleAxis(elbowsOutDeg, rigForward)
                    * _rightUpperArmBone.rotation;
            }

            if (_leftUpperArmBone != null)
            {
                _leftUpperArmBone.rotation = Quaternion.AngleAxis(-elbowsOutDeg, rigForward)
                    * _leftUpperArmBone.rotation;
            }
        }

        /// <summary>
        /// Found only by the "upperarm_l" name under Armature; there is no humanoid fallback.
        /// </summary>
        private void ResolveLeftUpperArm()
        {
            if (_leftUpperArmBone != null || animator == null)
            {
                return;
            }

            var armature = FindChildRecursive(animator.transform, "Armature");
            if (armature != null)
            {
                _leftUpperArmBone = FindChildRecursive(armature, "upperarm_l");
            }
        }

        /// <summary>
        /// When any of the three bones is missing and an Armature exists, all three are re-read by
        /// name, which also replaces a _rightHandBone found by a fallback in ResolveRightHandBone.
        /// </summary>
        private void ResolveGenericRightArmChain()
        {
            if (_rightUpperArmBone != null && _rightLowerArmBone != null && _rightHandBone != null)
            {
                return;
            }

            var armature = animator != null ? FindChildRecursive(animator.transform, "Armature") : null;
            if (armature == null)
            {
                return;
            }

            _rightUpperArmBone = FindChildRecursive(armature, "upperarm_r");
            _rightLowerArmBone = FindChildRecursive(armature, "lowerarm_r");
            _rightHandBone = FindChildRecursive(armature, "hand_r");
        }

        /// <summary>
        /// Analytic two-bone IK. It picks a weight by category, moves the target partway from the
        /// hand, and clamps the reach to what the arm lengths allow. It places the elbow by the law
        /// of cosines on the side nearer the current elbow, then rotates the upper and lower bones
        /// onto those points and blends the hand rotation.
        /// </summary>
        private void ApplyGenericTwoBoneGrip()
        {
            ResolveGenericRightArmChain();
            if (_rightUpperArmBone == null || _rightLowerArmBone == null || _rightHandBone == null || rightHandTarget == null)
            {
                WarnMissingSetupOnce();
                return;
            }

            int ikCategory = ResolveCurrentIkCategory();
            float weight = 0f;
            // Every branch updates the attack blend, so it keeps rising or falling even in states
            // that get no grip.
            if (!stateGatedIK || ikCategory == IkCategoryLocomotion)
            {
                UpdateBasicAttackBlend(ikCategory);
                weight = Mathf.Clamp01(rightHandPositionWeight);
            }
            else if (ikCategory == IkCategoryBasicAttack && !disableBasicAttackIK)
            {
                UpdateBasicAttackBlend(ikCategory);
                weight = Mathf.Lerp(
                    Mathf.Clamp01(basicAttackPositionWeight),
                    Mathf.Clamp01(basicAttackPeakPositionWeight),
                    _basicAttackIkBlend);
            }
            else
            {
                UpdateBasicAttackBlend(ikCategory);
            }

            if (weight <= 0.001f)
            {
                return;
            }

            var upperArmPosition = _rightUpperArmBone.position;
            var lowerArmPosition = _rightLowerArmBone.position;
            var handPosition = _rightHandBone.position;
            // A partial weight aims between the animated hand and the target. A weight of 0.5 aims
            // halfway.
            var targetPosition = Vector3.Lerp(handPosition, rightHandTarget.position, weight);
            var upperLength = Vector3.Distance(upperArmPosition, lowerArmPosition);
            var lowerLength = Vector3.Distance(lowerArmPosition, handPosition);
            if (upperLength < 0.001f || lowerLength < 0.001f)
            {
                return;
            }

            var toTarget = targetPosition - upperArmPosition;
            var targetDistance = toTarget.magnitude;
            if (targetDistance < 0.001f)
            {
                return;
            }

            // Keeps the triangle solvable. For bone lengths 0.3 and 0.25, the reach is clamped to
            // the range 0.051 to 0.549.
            var minDistance = Mathf.Abs(upperLength - lowerLength) + 0.001f;
            var maxDistance = upperLength + lowerLength - 0.001f;
            targetDistance = Mathf.Clamp(targetDistance, minDistance, maxDistance);

            var axis = toTarget.normalized;
            var adjustedTargetPosition = upperArmPosition + axis * targetDistance;
            // The bend plane comes from the current arm. If the arm is straight, the rig's up axis
            // and then its right axis provide a fallback normal.
            var bendNormal = Vector3.Cross(lowerArmPosition - upperArmPosition, handPosition - lowerArmPosition);
            if (bendNormal.sqrMagnitude < 0.000001f)
            {
                bendNormal = Vector3.Cross(axis, animator.transform.up);
            }
            if (bendNormal.sqrMagnitude < 0.000001f)
            {
                bendNormal = Vector3.Cross(axis, animator.transform.right);
            }
            bendNormal.Normalize();

            var bendDirection = Vector3.Cross(bendNormal, axis).normalized;
            // Distance along the shoulder-target axis to the elbow's foot, and the elbow's offset
            // from that axis. With both bones 0.3 and a reach of 0.4, these are 0.2 along and
            // about 0.224 off.
            var alongAxis = (upperLength * upperLength - lowerLength * lowerLength + targetDistance * targetDistance) / (2f * targetDistance);
            var elbowOffset = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - alongAxis * alongAxis));
            var candidateA = upperArmPosition + axis * alongAxis + bendDirection * elbowOffset;
            var candidateB = upperArmPosition + axis * alongAxis - bendDirection * elbowOffset;
            // The nearer of the two mirror solutions is kept, so the elbow stays on the side the
            // animation put it.
            var desiredLowerPosition = Vector3.SqrMagnitude(candidateA - lowerArmPosition) <= Vector3.SqrMagnitude(candidateB - lowerArmPosition)
                ? candidateA
                : candidateB;

            // Keep bone translations and solve with rotations.
            var currentUpperDirection = _rightLowerArmBone.position - _rightUpperArmBone.position;
            var desiredUpperDirection = desiredLowerPosition - _rightUpperArmBone.position;
            if (currentUpperDirection.sqrMagnitude > 0.000001f && desiredUpperDirection.sqrMagnitude > 0.000001f)
            {
                _rightUpperArmBone.rotation = Quaternion.FromToRotation(currentUpperDirection, desiredUpperDirection) * _rightUpperArmBone.rotation;
            }

            // Positions are read again here because rotating the upper arm has already moved the
            // lower arm and the hand.
            var currentLowerDirection = _rightHandBone.position - _rightLowerArmBone.position;
            var desiredLowerDirection = adjustedTargetPosition - _rightLowerArmBone.position;
            if (currentLowerDirection.sqrMagnitude > 0.000001f && desiredLowerDirection.sqrMagnitude > 0.000001f)
            {
                _rightLowerArmBone.rotation = Quaternion.FromToRotation(currentLowerDirection, desiredLowerDirection) * _rightLowerArmBone.rotation;
            }

            // The attack category uses the attack rotation weight; every other category uses the
            // locomotion one.
            var rotationWeight = ikCategory == IkCategoryBasicAttack
                ? Mathf.Clamp01(basicAttackRotationWeight)
                : Mathf.Clamp01(rightHandRotationWeight);
            if (rotationWeight > 0.001f)
            {
                _rightHandBone.rotation = Quaternion.Slerp(_rightHandBone.rotation, rightHandTarget.rotation, rotationWeight);
            }
        }

        /// <summary>
        /// Linear ramp toward 1 in the attack category and toward 0 otherwise. With 0.12 s at 60
        /// fps, each step is about 0.14, so a full ramp takes about 8 frames.
        /// </summary>
        private void UpdateBasicAttackBlend(int category)
        {
            float duration = Mathf.Max(0.01f, basicAttackBlendSeconds);
            float target = category == IkCategoryBasicAttack ? 1f : 0f;
            _basicAttackIkBlend = Mathf.MoveTowards(_basicAttackIkBlend, target, Time.deltaTime / duration);
        }

        /// <summary>
        /// Logs at most once per component instance.
        /// </summary>
        private void WarnMissingSetupOnce()
        {
            if (_warnedMissingSetup)
            {
                return;
            }

            _warnedMissingSetup = true;
            LogIkWarning("[Bundy] Chainsaw right-hand IK is disabled because its Animator, target, or required arm chain is missing.");
        }

        /// <summary>
        /// Depth-first, pre-order search of the descendants, not the parent itself. It returns the
        /// first name match and null for a null parent.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            foreach (Transform child in parent)
            {
                if (child.name == childName)
                {
                    return child;
                }

                var found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up from the given transform, including the transform itself. A null start returns
        /// null.
        /// </summary>
        private static Transform FindAncestorNamed(Transform child, string targetName)
        {
            for (var cursor = child; cursor != null; cursor = cursor.parent)
            {
                if (cursor.name == targetName)
                {
                    return cursor;
                }
            }

            return null;
        }

        private bool _loggedDisabled;
        private float _basicAttackIkBlend;
        /// <summary>
        /// Starts at -1 so that the first call always classifies.
        /// </summary>
        private int _ikCategoryFrame = -1;
        private int _ikCategoryCached = IkCategoryNone;

        /// <summary>
        /// Per-frame IK category cache — the head aim, the elbow pass and the grip
        /// solve each classify the same animator state this frame, so the
        /// clip-info lookups (per-frame managed-array allocations) run once.
        /// </summary>
        private int ResolveCurrentIkCategory()
        {
            if (_ikCategoryFrame == Time.frameCount)
            {
                return _ikCategoryCached;
            }

            _ikCategoryFrame = Time.frameCount;
            _ikCategoryCached = ResolveCurrentIkCategoryUncached();
            return _ikCategoryCached;
        }

        /// <summary>
        /// Looks only at layer 0. During a transition the next state's clips decide when they give
        /// any category; otherwise the current state's clips decide.
        /// </summary>
        private int ResolveCurrentIkCategoryUncached()
        {
            if (animator == null || animator.layerCount <= 0)
            {
                return IkCategoryBlocked;
            }

            if (!stateGatedIK)
            {
                return IkCategoryLocomotion;
            }

            if (animator.IsInTransition(0))
            {
                var nextCategory = ClassifyClipInfos(animator.GetNextAnimatorClipInfo(0));
                if (nextCategory != IkCategoryNone)
                {
                    return nextCategory;
                }
            }

            return ClassifyClipInfos(animator.GetCurrentAnimatorClipInfo(0));
        }

        /// <summary>
        /// An attack clip wins at once, then any locomotion clip. For example, a blend of
        /// "Chainsaw_Walk" with an unrecognized clip gives locomotion. Null clips are ignored, and
        /// a list of only null clips gives None.
        /// </summary>
        private static int ClassifyClipInfos(AnimatorClipInfo[] clips)
        {
            if (clips == null || clips.Length == 0)
            {
                return IkCategoryNone;
            }

            bool sawClip = false;
            bool sawLocomotion = false;
            for (int i = 0; i < clips.Length; i++)
            {
                var clip = clips[i].clip;
                if (clip == null)
                {
                    continue;
                }

                sawClip = true;
                var category = ClassifyClipName(clip.name);
                if (category == IkCategoryBasicAttack)
                {
                    return IkCategoryBasicAttack;
                }

                if (category == IkCategoryLocomotion)
                {
                    sawLocomotion = true;
                }
            }

            if (sawLocomotion)
            {
                return IkCategoryLocomotion;
            }

            return sawClip ? IkCategoryBlocked : IkCategoryNone;
        }

        /// <summary>
        /// Case-insensitive name rules. Any name containing "_Attack_" is an attack. Otherwise,
        /// "Chainsaw_Idle", "Chainsaw_Walk", "Chainsaw_Run", "Chainsaw_Turn" or "Chainsaw_Taunt"
        /// mark locomotion. Any other name, and an empty one, is Blocked.
        /// </summary>
        private static int ClassifyClipName(string clipName)
        {
            if (string.IsNullOrEmpty(clipName))
            {
                return IkCategoryBlocked;
            }

            if (clipName.StartsWith("Atk_Attack_", StringComparison.OrdinalIgnoreCase)
                || clipName.IndexOf("Chainsaw_Attack_", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("_Attack_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IkCategoryBasicAttack;
            }

            if (clipName.IndexOf("Chainsaw_Idle", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("Chainsaw_Walk", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("Chainsaw_Run", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("Chainsaw_Turn", StringComparison.OrdinalIgnoreCase) >= 0
                || clipName.IndexOf("Chainsaw_Taunt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IkCategoryLocomotion;
            }

            return IkCategoryBlocked;
        }

        /// <summary>
        /// Writes through the plugin logger when it exists, and through Unity's Debug log
        /// otherwise.
        /// </summary>
        private static void LogIkWarning(string message)
        {
            if (BundyPlugin.Log != null)
            {
                BundyPlugin.Log.LogWarning(message);
            }
            else
            {
                Debug.LogWarning(message);
            }
        }
    }
}
