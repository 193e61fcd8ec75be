/*
 * Apply and Clear do not inspect the animator themselves; they write Walking, Sprinting and
 * animationSpeed only when the caller passes hasParameters true. Pinning the secondary flags does
 * not depend on that argument. Apply saves the declared flags only on its first call for a given
 * animator, so repeated Apply calls keep the values from before the push. Clear writes those
 * values back and empties the snapshot. Passing no SecondaryFlags skips pinning and restoring
 * entirely.
 */
using UnityEngine;

namespace TelviVia.Contracts.Payload
{
    // Drives the pusher's Walking, Sprinting and animationSpeed parameters. HasLocomotionParameters says whether an
    // animator declares that parameter set; Apply pins the declared secondary flags (Sideways, crouching, Jumping,
    // FallNoJump) to false after saving them in a SecondaryFlags snapshot, and Clear restores them.
    internal static class PayloadPushLocomotion
    {
        /// <summary>
        /// Carries state from Apply to Clear: the animator it belongs to, which of the four
        /// secondary parameters it declares as bools, and their values before pinning.
        /// </summary>
        internal sealed class SecondaryFlags
        {
            internal Animator Animator;
            internal bool[] Declared;
            internal bool[] Saved;
            internal bool HasSaved;
        }

        /// <summary>
        /// Parameters are matched by name hash, so exact spelling and case matter.
        /// </summary>
        private static readonly int WalkingHash = Animator.StringToHash("Walking");
        private static readonly int SprintingHash = Animator.StringToHash("Sprinting");
        private static readonly int AnimationSpeedHash = Animator.StringToHash("animationSpeed");

        /// <summary>
        /// This order fixes the index used in Declared and Saved.
        /// </summary>
        private static readonly int[] SecondaryHashes =
        {
            Animator.StringToHash("Sideways"),
            Animator.StringToHash("crouching"),
            Animator.StringToHash("Jumping"),
            Animator.StringToHash("FallNoJump")
        };

        internal static bool HasLocomotionParameters(Animator animator)
        {
            // An animator with no controller, or one not yet initialized, reports false.
            if (animator == null || animator.runtimeAnimatorController == null || !animator.isInitialized)
            {
                return false;
            }
            bool walking = false;
            bool sprinting = false;
            bool speed = false;
            for (int index = 0; index < animator.parameterCount; index++)
            {
                AnimatorControllerParameter parameter = animator.GetParameter(index);
                if (parameter == null)
                {
                    continue;
                }
                // The type must match as well: a Walking parameter that is a trigger or a float
                // does not count.
                if (parameter.type == AnimatorControllerParameterType.Bool)
                {
                    if (parameter.nameHash == WalkingHash)
                    {
                        walking = true;
                    }
                    else if (parameter.nameHash == SprintingHash)
                    {
                        sprinting = true;
                    }
                }
                else if (parameter.type == AnimatorControllerParameterType.Float && parameter.nameHash == AnimationSpeedHash)
                {
                    speed = true;
                }
            }
            // All three are required; for example, Walking and Sprinting bools without an
            // animationSpeed float give false.
            return walking && sprinting && speed;
        }

        internal static void Apply(Animator animator, bool hasParameters, bool walking, float animationDirection,
                                   SecondaryFlags secondary = null)
        {
            if (animator == null)
            {
                return;
            }
            // Secondary flags are pinned even when hasParameters is false.
            PinSecondary(animator, secondary);
            if (!hasParameters)
            {
                return;
            }
            animator.SetBool(WalkingHash, walking);
            animator.SetBool(SprintingHash, false);
            // animationSpeed is written only while walking, so a stopped pusher keeps the last
            // value.
            if (walking)
            {
                animator.SetFloat(AnimationSpeedHash, animationDirection);
            }
        }

        internal static void Clear(Animator animator, bool hasParameters, SecondaryFlags secondary = null)
        {
            if (animator != null && hasParameters)
            {
                animator.SetBool(WalkingHash, false);
                animator.SetBool(SprintingHash, false);
            }
            // Restoring runs whatever hasParameters is; with a null animator the snapshot is only
            // discarded.
            RestoreSecondary(animator, secondary);
        }

        private static void PinSecondary(Animator animator, SecondaryFlags state)
        {
            if (state == null)
            {
                return;
            }
            // A different animator, or a snapshot emptied by Clear, rebuilds Declared and forces a
            // fresh save.
            if (state.Animator != animator || state.Declared == null)
            {
                state.Animator = animator;
                state.Declared = ResolveDeclaredSecondary(animator);
                state.HasSaved = false;
            }
            if (!state.HasSaved)
            {
                state.Saved = new bool[SecondaryHashes.Length];
                for (int index = 0; index < SecondaryHashes.Length; index++)
                {
                    // Undeclared flags are saved as false without reading the animator, so GetBool
                    // is called only for parameters that exist.
                    state.Saved[index] = state.Declared[index] && animator.GetBool(SecondaryHashes[index]);
                }
                state.HasSaved = true;
            }
            for (int index = 0; index < SecondaryHashes.Length; index++)
            {
                if (state.Declared[index])
                {
                    animator.SetBool(SecondaryHashes[index], false);
                }
            }
        }

        private static void RestoreSecondary(Animator animator, SecondaryFlags state)
        {
            if (state == null)
            {
                return;
            }
            // Values go back only to the animator they were read from; for any other animator
            // nothing is written, but the snapshot is still reset.
            if (state.HasSaved && state.Declared != null && animator != null && animator == state.Animator)
            {
                for (int index = 0; index < SecondaryHashes.Length; index++)
                {
                    if (state.Declared[index])
                    {
                        animator.SetBool(SecondaryHashes[index], state.Saved[index]);
                    }
                }
            }
            state.Animator = null;
            state.Declared = null;
            state.Saved = null;
            state.HasSaved = false;
        }

        private static bool[] ResolveDeclaredSecondary(Animator animator)
        {
            bool[] declared = new bool[SecondaryHashes.Length];
            if (animator == null || animator.runtimeAnimatorController == null || !animator.isInitialized)
            {
                return declared;
            }
            for (int index = 0; index < animator.parameterCount; index++)
            {
                AnimatorControllerParameter parameter = animator.GetParameter(index);
                if (parameter == null || parameter.type != AnimatorControllerParameterType.Bool)
                {
                    continue;
                }
                // Each bool parameter is compared against all four hashes.
                for (int slot = 0; slot < SecondaryHashes.Length; slot++)
                {
                    if (parameter.nameHash == SecondaryHashes[slot])
                    {
                        declared[slot] = true;
                    }
                }
            }
            return declared;
        }
    }
}
