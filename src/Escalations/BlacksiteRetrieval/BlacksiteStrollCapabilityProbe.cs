/*
 * Resolves, once per animator controller, which stroll profile a soldier controller supports, and
 * caches the result for all later calls. The first call builds a hidden GameObject with an
 * Animator running that controller. It returns None unless the controller has float MoveX and
 * MoveZ parameters and a StandingPatrol state on layer 0. Otherwise it hands a probe over that
 * animator to BlacksiteLocomotionSpeedTable.SelectStroll, which drives it through Sample and
 * Weight. The hidden object is destroyed as soon as SelectStroll returns, and each first result is
 * written to the log.
 */
using System.Collections.Generic;
using TelviVia.Bootstrap;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    // Measures which stroll profile a soldier controller's StandingPatrol tree
    // supports by sampling it on a hidden animator, once per controller.
    // A controller without a StandingPatrol stroll degrades to no stroll.
    internal sealed class BlacksiteStrollCapabilityProbe : IBlacksiteBlendSampler
    {
        private static readonly int StandingPatrolHash = Animator.StringToHash("StandingPatrol");
        private static readonly int MoveXHash = Animator.StringToHash("MoveX");
        private static readonly int MoveZHash = Animator.StringToHash("MoveZ");
        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        /// <summary>
        /// Static cache keyed by controller reference; nothing here removes entries, so each
        /// controller is probed and reported once.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, BlacksiteStrollCapability> Probed =
            new Dictionary<RuntimeAnimatorController, BlacksiteStrollCapability>();

        private readonly Animator _animator;
        /// <summary>
        /// Speed is written only when the controller declares it as a float parameter.
        /// </summary>
        private readonly bool _hasSpeed;
        /// <summary>
        /// Clip infos from the last Sample, reused across samples.
        /// </summary>
        private readonly List<AnimatorClipInfo> _clips = new List<AnimatorClipInfo>(16);

        private BlacksiteStrollCapabilityProbe(Animator animator, bool hasSpeed)
        {
            _animator = animator;
            _hasSpeed = hasSpeed;
        }

        internal static BlacksiteStrollCapability Resolve(RuntimeAnimatorController controller)
        {
            // A null controller gives None without probing, caching or logging.
            if (controller == null)
            {
                return BlacksiteStrollCapability.None;
            }
            BlacksiteStrollCapability memo;
            if (Probed.TryGetValue(controller, out memo))
            {
                return memo;
            }
            var result = Probe(controller);
            Probed[controller] = result;
            // Logged only on a cache miss, so each controller is reported once.
            Report(controller, result);
            return result;
        }

        private static BlacksiteStrollCapability Probe(RuntimeAnimatorController controller)
        {
            var shell = new GameObject("BlacksiteStrollCapabilityProbe")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            try
            {
                var animator = shell.AddComponent<Animator>();
                // AlwaysAnimate lets the hidden, never-rendered animator still evaluate its state
                // when updated.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.applyRootMotion = false;
                animator.runtimeAnimatorController = controller;

                bool hasMoveX = false;
                bool hasMoveZ = false;
                bool hasSpeed = false;
                // Only float parameters count; a MoveX declared with another type is treated as
                // absent.
                foreach (var parameter in animator.parameters)
                {
                    if (parameter.type != AnimatorControllerParameterType.Float)
                    {
                        continue;
                    }
                    hasMoveX |= parameter.nameHash == MoveXHash;
                    hasMoveZ |= parameter.nameHash == MoveZHash;
                    hasSpeed |= parameter.nameHash == SpeedHash;
                }

                if (!hasMoveX || !hasMoveZ || !animator.HasState(0, StandingPatrolHash))
                {
                    return BlacksiteStrollCapability.None;
                }
                // SelectStroll must finish sampling here, because the finally block destroys the
                // animator behind the probe as soon as this returns.
                return BlacksiteLocomotionSpeedTable.SelectStroll(
                    new BlacksiteStrollCapabilityProbe(animator, hasSpeed));
            }
            finally
            {
                // Runs on every path, the early None return included, so no hidden object is left
                // behind.
                Object.DestroyImmediate(shell);
            }
        }

        // Samples the StandingPatrol blend at one point and records the clip
        // weights it produces.
        public void Sample(float moveX, float moveZ)
        {
            _animator.SetFloat(MoveXHash, moveX);
            _animator.SetFloat(MoveZHash, moveZ);
            if (_hasSpeed)
            {
                // Speed gets the vector length, e.g. (0.6, 0.8) gives 1.0.
                _animator.SetFloat(SpeedHash, Mathf.Sqrt(moveX * moveX + moveZ * moveZ));
            }
            // Restarting StandingPatrol at time 0 and updating with zero delta applies the new
            // blend parameters without advancing the clips.
            _animator.Play(StandingPatrolHash, 0, 0f);
            _animator.Update(0f);
            _clips.Clear();
            var state = _animator.GetCurrentAnimatorStateInfo(0);
            // If the animator is not in StandingPatrol after the update, the list stays empty and
            // every Weight returns 0.
            if (state.shortNameHash == StandingPatrolHash)
            {
                _animator.GetCurrentAnimatorClipInfo(0, _clips);
            }
        }

        /// <summary>
        /// Sums the weights of every sampled clip whose name matches exactly, case included; an
        /// unmatched name gives 0.
        /// </summary>
        public float Weight(string clip)
        {
            float weight = 0f;
            for (int i = 0; i < _clips.Count; i++)
            {
                var animationClip = _clips[i].clip;
                if (animationClip != null && animationClip.name == clip)
                {
                    weight += _clips[i].weight;
                }
            }
            return weight;
        }

        private static void Report(RuntimeAnimatorController controller, in BlacksiteStrollCapability capability)
        {
            // An invalid capability logs a warning that lists each profile's clip triple.
            if (!capability.IsValid)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Blacksite] Soldier controller '" + controller.name + "' stroll=none: its StandingPatrol tree carries no stroll row of BlacksiteLocomotionSpeedTable.StrollProfiles ("
                    + ProfileNames() + "); the patrol stroll blends as authored and may mix in the run.");
                return;
            }
            // The profile is read by index, so capability.Profile must be a valid index into
            // StrollProfiles.
            var profile = BlacksiteLocomotionSpeedTable.StrollProfiles[capability.Profile];
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Blacksite] Soldier controller '" + controller.name + "' stroll=" + profile.Name + ":"
                + string.Format(" walk={0}@({1:0.00}, {2:0.00})", profile.OtherWalkClip, profile.OtherWalkX, profile.OtherWalkZ)
                + string.Format("+{0}@({1:0.00}, {2:0.00}), run={3}@(0.00, {4:0.00}),",
                    profile.WalkClip, profile.WalkX, profile.WalkZ, profile.RunClip, 1f)
                + string.Format(" straightAhead=(0.000, {0:0.000}),", 0.55f)
                + string.Format(" minimumWalkWeight={0:0.000}, maximumRunWeight={1:0.000} (limit {2:0.00}).",
                    capability.WalkWeight, capability.RunWeight, 0.15f));
        }

        /// <summary>
        /// Joins each profile's three clip names with plus signs, separating profiles with commas.
        /// </summary>
        private static string ProfileNames()
        {
            var names = new string[BlacksiteLocomotionSpeedTable.StrollProfiles.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = BlacksiteLocomotionSpeedTable.StrollProfiles[i].OtherWalkClip
                    + "+" + BlacksiteLocomotionSpeedTable.StrollProfiles[i].WalkClip
                    + "+" + BlacksiteLocomotionSpeedTable.StrollProfiles[i].RunClip;
            }
            return string.Join(", ", names);
        }
    }
}
