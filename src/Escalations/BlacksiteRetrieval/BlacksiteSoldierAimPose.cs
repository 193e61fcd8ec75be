/*
 * Turns aim intent into animator layer weights and bone poses for a soldier in three per-frame
 * stages. Configure must run first; it caches bones and layer indices against the current
 * controller. Drive then takes engagement and an aim point, steps the layer and pose weights and a
 * smoothed pitch, and writes the aim and carry layer weights. OnAnimatorIK records the frame,
 * restores the rifle socket and sets the head look-at. LateUpdate calls EvaluatePose only on a
 * frame the IK pass ran, bending the torso and posing the rifle. FireReadiness reads the resulting
 * weights, grip error and animator state to decide whether firing is allowed.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // Drives a soldier's aim and carry animator layers, a head look-at in the IK pass,
    // and an additive torso pitch toward the aim point once the animator has written
    // the pose. The rifle pose follows the aim point.
    internal sealed class BlacksiteSoldierAimPose : MonoBehaviour
    {
        private Animator _animator;
        private Transform _root;
        private Transform _eye;
        private Transform _spine;
        private Transform _chest;
        private Transform _upperChest;
        private Transform _head;
        /// <summary>
        /// _layerWeight is the aim-layer weight sent to the animator. _poseWeight scales the
        /// look-at and torso pitch and gates fire readiness.
        /// </summary>
        private float _layerWeight;
        private float _poseWeight;
        /// <summary>
        /// Pitch in degrees, smoothed toward the target by SmoothPitch.
        /// </summary>
        private float _pitch;
        private bool _engaged;
        private bool _hasAimPoint;
        private Vector3 _aimPoint;
        /// <summary>
        /// Set by Configure only when both the animator and the root exist; until then Drive and
        /// LateUpdate do nothing.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Compared with the animator's live controller on each Drive to detect a swap.
        /// </summary>
        private RuntimeAnimatorController _configuredController;
        private BlacksiteRiflePose _rifle;
        private Transform _rifleModel;
        private bool _releaseSupport;
        private bool _handsOffWeapon;
        private bool _carryingCargo;

        /// <summary>
        /// Used by Drive and EvaluatePose. handsOffWeapon skips the torso pitch and is passed
        /// negated to the rifle; carryingCargo is the target of the carry-layer blend.
        /// </summary>
        internal void SetHandState(bool handsOffWeapon, bool carryingCargo)
        {
            _handsOffWeapon = handsOffWeapon;
            _carryingCargo = carryingCargo;
        }

        // One rifle pose per model; it needs a humanoid animator.
        internal void BindRifle(Transform socket, Transform model)
        {
            // Binding the same model again keeps the existing pose, so repeated calls are cheap; a
            // different model builds a new one.
            if (model == _rifleModel || model == null || socket == null || _animator == null || !_animator.isHuman)
                return;

            _rifleModel = model;
            _rifle = new BlacksiteRiflePose(_animator, _root, socket, model);
        }

        // Put the rifle back on the socket before the animator evaluates.
        internal void PrepareEvaluation()
        {
            // Does nothing when no rifle is bound.
            _rifle?.RestoreSocket();
        }

        // Muzzle kick, applied to the rifle model by EvaluatePose.
        internal void PresentShot()
        {
            // Only a timestamp is stored; EvaluatePose turns the time since it into the kick.
            _lastShotAt = Time.time;
        }

        /// <summary>
        /// 0 when no rifle is bound, so the grip check passes then.
        /// </summary>
        internal float SupportGripError =>
            _rifle?.SupportError ?? 0f;

        internal bool IsReadyToFire =>
            FireReadiness == BlacksiteFireReadiness.Ready;

        // Why a soldier cannot fire. `!IsReadyToFire` answers whether, this names the
        // condition that failed.
        internal BlacksiteFireReadiness FireReadiness
        {
            get
            {
                // The checks run in order and the first failure is returned.
                if (_animator == null) return BlacksiteFireReadiness.AnimatorMissing;
                if (!_engaged) return BlacksiteFireReadiness.PoseNotEngaged;
                // Example: a pose weight of 0.9 mid-blend gives PoseBlending even when everything
                // else is ready.
                if (_poseWeight < 0.95f)
                    return BlacksiteFireReadiness.PoseBlending;
                if (_releaseSupport) return BlacksiteFireReadiness.HandsBusy;
                if (SupportGripError > 0.08f)
                    return BlacksiteFireReadiness.GripMisaligned;

                // Base layer only. While it transitions, both the current state and the
                // destination state must be accepted fire poses.
                AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);
                bool transition = _animator.IsInTransition(0);
                if (!IsSupportedFirePose(current, transition))
                    return BlacksiteFireReadiness.AnimationState;
                if (transition && !IsSupportedFirePose(_animator.GetNextAnimatorStateInfo(0), true))
                    return BlacksiteFireReadiness.AnimatorTransition;
                return BlacksiteFireReadiness.Ready;
            }
        }

        private bool IsSupportedFirePose(AnimatorStateInfo state, bool inTransition)
        {
            BlacksiteFirePoseKind kind = BlacksiteFirePoseKind.Unsupported;
            // Looks the state up by short-name hash; a state not in the table stays Unsupported.
            for (int i = 0; i < FirePoseHashes.Length; i++)
            {
                if (FirePoseHashes[i] != state.shortNameHash) continue;
                // FirePoseHashes is built in the same order as FirePoseStates, so index i matches
                // in both.
                kind = BlacksiteAimPosePolicy.FirePoseStates[i].Item2;
                break;
            }

            // The last argument is true only when the aim layer exists and is almost fully blended
            // in.
            return BlacksiteAimPosePolicy.AcceptsFirePose(
                kind,
                state.normalizedTime,
                inTransition,
                _aimLayer >= 0 && _layerWeight >= 0.95f);
        }

        /// <summary>
        /// animatorState is the raw short-name hash, or 0 without an animator.
        /// </summary>
        internal string FireReadinessDetails =>
            string.Format(
                "poseWeight={0:0.00}, gripError={1:0.000}, animatorState={2}",
                _poseWeight,
                SupportGripError,
                _animator != null ? _animator.GetCurrentAnimatorStateInfo(0).shortNameHash : 0);

        internal int AimLayerIndex => _aimLayer;

        internal float CarryLayerWeight => _carryLayerWeight;

        /// <summary>
        /// True once OnAnimatorIK has run on the base layer since the last reset.
        /// </summary>
        internal bool IkPassObserved => _ikFrame >= 0;

        internal float LayerWeight => _layerWeight;

        internal float PitchDegrees => _pitch;

        internal void Configure(Animator animator, Transform root, Transform eye)
        {
            // A different controller invalidates the cached layer indices and rifle pose.
            if (animator != null && _configuredController != animator.runtimeAnimatorController)
                ResetController();

            _animator = animator;
            _configuredController = animator != null ? animator.runtimeAnimatorController : null;
            _root = root;
            _eye = eye;
            // Bones are null on a non-humanoid avatar; ApplyTorsoPitch then splits the pitch among
            // the bones that were found.
            _spine = SafeBone(animator, HumanBodyBones.Spine);
            _chest = SafeBone(animator, HumanBodyBones.Chest);
            _upperChest = SafeBone(animator, HumanBodyBones.UpperChest);
            _head = SafeBone(animator, HumanBodyBones.Head);
            _aimLayer = ResolveAimLayer(animator);
            _carryLayer = ResolveLayer(animator, "Carry");
            // When the layer exists, the carry weight starts from what the animator already holds,
            // so it doesn't jump.
            _carryLayerWeight = _carryLayer >= 0 && _carryLayer < animator.layerCount ? animator.GetLayerWeight(_carryLayer) : 0f;
            _configured = animator != null && root != null;
        }

        // Drops everything cached against the current controller.
        internal void ResetController()
        {
            // The rifle goes back to its socket before the pose is dropped.
            _rifle?.RestoreSocket();
            _rifle = null;
            _rifleModel = null;
            _ikFrame = -1;
            _aimLayer = _carryLayer = -1;
            _poseWeight = _layerWeight = _pitch = 0f;
            _carryLayerWeight = 1f;
            // Hand state is cleared too, so SetHandState must be called again after a reset.
            _engaged = _hasAimPoint = _handsOffWeapon = _carryingCargo = false;
            _configuredController = null;
        }

        internal void ReleaseLayers()
        {
            _layerWeight = _poseWeight = _carryLayerWeight = 0f;
            if (_aimLayer >= 0 && _aimLayer < _animator.layerCount)
                _animator.SetLayerWeight(_aimLayer, 0f);
            if (_carryLayer >= 0 && _carryLayer < _animator.layerCount)
                _animator.SetLayerWeight(_carryLayer, 0f);
        }

        internal static int ResolveAimLayer(Animator animator)
        {
            return ResolveLayer(animator, "Aim");
        }

        internal static int ResolveLayer(Animator animator, string layerName)
        {
            // -1 means no layer. GetLayerIndex also returns -1 for an unknown name, and any
            // exception maps to -1.
            if (animator == null || animator.runtimeAnimatorController == null) return -1;
            try { return animator.GetLayerIndex(layerName); }
            catch { return -1; }
        }

        internal void Drive(
            bool engaged,
            bool hasAimPoint,
            Vector3 aimPoint,
            float deltaSeconds,
            bool releaseSupport = false,
            bool snap = false)
        {
            if (!_configured || _animator == null) return;

            // A controller swap reassigns the layer order; rebind before this frame's
            // weight would address another layer's slot.
            if (_configuredController != _animator.runtimeAnimatorController)
                Configure(_animator, _root, _eye);

            _releaseSupport = releaseSupport;
            _hasAimPoint = hasAimPoint;
            _aimPoint = aimPoint;
            // Engagement needs an aim point; without one, the weights and pitch ease back to rest.
            _engaged = engaged && hasAimPoint;

            // The aim layer only climbs while the body is in one of the overlay states.
            bool inAimState = IsInOverlayState();
            // The layer needs engagement and an overlay state, while the pose weight needs only
            // engagement. Look-at and pitch can therefore work while the body is in another state.
            bool wantLayer = _engaged && inAimState;
            // snap sets each weight straight to 0 or 1; otherwise StepWeight moves it over
            // deltaSeconds.
            _layerWeight = snap
                ? (wantLayer ? 1f : 0f)
                : BlacksiteAimPosePolicy.StepWeight(_layerWeight, wantLayer, deltaSeconds);
            _poseWeight = snap
                ? (_engaged ? 1f : 0f)
                : BlacksiteAimPosePolicy.StepWeight(_poseWeight, _engaged, deltaSeconds);

            float targetPitch = 0f;
            if (_engaged)
            {
                // With no eye transform, the eye is taken as 2.1 units above the root.
                Vector3 eyePosition = _eye != null ? _eye.position : _root.position + Vector3.up * 2.1f;
                Vector3 toTarget = _aimPoint - eyePosition;
                // Only height and horizontal distance feed the pitch, so the yaw toward the target
                // doesn't affect it.
                float horizontal = new Vector2(toTarget.x, toTarget.z).magnitude;
                targetPitch = BlacksiteAimPosePolicy.ComputePitchDegrees(toTarget.y, horizontal);
            }

            // When not engaged, targetPitch is 0, so the torso smooths back upright.
            _pitch = snap
                ? targetPitch
                : BlacksiteAimPosePolicy.SmoothPitch(_pitch, targetPitch, deltaSeconds);

            if (_aimLayer >= 0 && _aimLayer < _animator.layerCount)
                _animator.SetLayerWeight(_aimLayer, _layerWeight);

            // The carry layer follows _carryingCargo whether or not the soldier is engaged.
            _carryLayerWeight = snap
                ? (_carryingCargo ? 1f : 0f)
                : BlacksiteAimPosePolicy.StepCarryWeight(_carryLayerWeight, _carryingCargo, deltaSeconds);
            if (_carryLayer >= 0 && _carryLayer < _animator.layerCount)
                _animator.SetLayerWeight(_carryLayer, _carryLayerWeight);
        }

        private bool IsInOverlayState()
        {
            int stateHash;
            try
            {
                // During a transition the destination state decides, so the layer can start
                // climbing as the body enters an overlay state.
                if (_animator.IsInTransition(0)) stateHash = _animator.GetNextAnimatorStateInfo(0).shortNameHash;
                else stateHash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            }
            catch { return false; }

            for (int i = 0; i < OverlayStateHashes.Length; i++)
            {
                if (OverlayStateHashes[i] == stateHash) return true;
            }

            return false;
        }

        private int _aimLayer = -1;
        private int _carryLayer = -1;
        private float _carryLayerWeight = 1f;
        /// <summary>
        /// -1 until the first IK pass. LateUpdate compares it with the current frame.
        /// </summary>
        private int _ikFrame = -1;
        /// <summary>
        /// Negative infinity keeps the kick at zero until the first shot.
        /// </summary>
        private float _lastShotAt = float.NegativeInfinity;

        private void OnAnimatorIK(int layerIndex)
        {
            using (BlacksiteHitchScopeHandle hitch = BlacksiteHitchTracer.Scope(
                       BlacksiteHitchScope.SoldierAimPose))
            {
            // Only the base layer's IK pass does the work, so it runs once per frame.
            if (layerIndex != 0 || _animator == null) return;

            _ikFrame = Time.frameCount;
            // Hand the model back to its socket for this frame.
            _rifle?.RestoreSocket();

            // With no aim point, the look-at turns off even if the pose weight hasn't faded yet.
            float weight = _hasAimPoint ? _poseWeight : 0f;
            if (weight <= 0.001f)
            {
                _animator.SetLookAtWeight(0f);
                return;
            }

            // Only the head looks at the target; the torso pitch is applied after
            // animation in EvaluatePose.
            _animator.SetLookAtWeight(weight, 0f, 0.8f, 0f, 0.55f);
            // The look-at above uses the pose weight overall, 0.8 for the head and 0 for the body
            // and eyes, with a clamp of 0.55.
            _animator.SetLookAtPosition(_aimPoint);
            }
        }

        private void LateUpdate()
        {
            using (BlacksiteHitchScopeHandle hitch = BlacksiteHitchTracer.Scope(
                       BlacksiteHitchScope.SoldierAimPose))
            {
            // Runs only on frames where the IK pass ran, so pitch isn't stacked onto bones the
            // animator didn't rewrite this frame.
            if (!_configured || _ikFrame != Time.frameCount || _root == null)
                return;

            EvaluatePose(Time.deltaTime);
            }
        }

        // Everything the aim overlay wears after the animator has written this frame's
        // pose: torso pitch and the rifle with its muzzle kick.
        internal void EvaluatePose(float deltaSeconds)
        {
            // The torso doesn't bend while the hands are off the weapon.
            if (!_handsOffWeapon) ApplyTorsoPitch();

            // Muzzle kick: fades out over 0.12 s after a shot.
            float kick = 1.8f * Mathf.Clamp01(1f - (Time.time - _lastShotAt) / 0.12f);
            // Kick example: 0.06 s after a shot gives 1.8 × (1 − 0.5) = 0.9, and from 0.12 s on it
            // is 0.
            _rifle?.Apply(_engaged, _aimPoint, !_handsOffWeapon, _releaseSupport, deltaSeconds, kick);
        }

        private void ApplyTorsoPitch()
        {
            // Scaled by the pose weight, so the bend fades with the blend.
            float totalDegrees = _pitch * _poseWeight;
            if (Mathf.Abs(totalDegrees) < 0.01f) return;

            // Shares of 0.30, 0.45 and 0.25 are renormalized over the bones present. Example: with
            // no upper chest the total is 0.75, so the spine takes 40% and the chest 60%.
            float totalWeight = 0f;
            if (_spine != null) totalWeight += 0.30f;
            if (_chest != null) totalWeight += 0.45f;
            if (_upperChest != null) totalWeight += 0.25f;
            if (totalWeight <= 0f) return;

            // The pitch turns about the root's right axis, so the bend stays in the character's
            // facing plane.
            Vector3 axis = _root.right;
            float applied = 0f;
            applied += ApplyPitch(_spine, totalDegrees * 0.30f / totalWeight, axis);
            applied += ApplyPitch(_chest, totalDegrees * 0.45f / totalWeight, axis);
            applied += ApplyPitch(_upperChest, totalDegrees * 0.25f / totalWeight, axis);

            // Each bone is turned by −degrees and the head by +applied about the same world axis,
            // so the head keeps the world rotation it had before the bend.
            if (_head != null && Mathf.Abs(applied) > 0.001f)
                _head.rotation = Quaternion.AngleAxis(applied, axis) * _head.rotation;
        }

        private static float ApplyPitch(Transform bone, float degrees, Vector3 axis)
        {
            if (bone == null || Mathf.Abs(degrees) < 0.001f) return 0f;
            bone.rotation = Quaternion.AngleAxis(-degrees, axis) * bone.rotation;
            return degrees;
        }

        private static Transform SafeBone(Animator animator, HumanBodyBones bone)
        {
            // Null for a missing or non-humanoid avatar; a GetBoneTransform exception also becomes
            // null.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman) return null;
            try { return animator.GetBoneTransform(bone); }
            catch { return null; }
        }

        // The states in which the aim layer may blend in.
        private static readonly int[] OverlayStateHashes = BuildOverlayStateHashes();

        /// <summary>
        /// Hashes are built once from the policy's state names and compared against shortNameHash.
        /// </summary>
        private static int[] BuildOverlayStateHashes()
        {
            string[] names = BlacksiteAimPosePolicy.OverlayStateNames;
            int[] hashes = new int[names.Length];
            for (int i = 0; i < names.Length; i++) hashes[i] = Animator.StringToHash(names[i]);
            return hashes;
        }

        private static readonly int[] FirePoseHashes = BuildFirePoseHashes();

        private static int[] BuildFirePoseHashes()
        {
            var states = BlacksiteAimPosePolicy.FirePoseStates;
            int[] hashes = new int[states.Length];
            for (int i = 0; i < states.Length; i++) hashes[i] = Animator.StringToHash(states[i].Item1);
            return hashes;
        }
    }
}
