/*
 * Runs a chainsaw prop's spin by changing the prop Animator's playback speed: setting it to 0
 * freezes the spin and restores nothing else. The spin state is played from its start only the
 * first time spinning begins. Later starts just restore the speed and resume where it stopped.
 */
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    public sealed class BundyChainsawPropSpin : MonoBehaviour
    {
        public Animator propAnimator;
        public string spinStateName = "Anim_Chainsaw_On";
        public bool startStopped = true;
        public float spinSpeed = 1f;

        private bool _started;
        private bool _warnedMissingAnimator;

        private void Awake()
        {
            ResolveAnimator();
            if (startStopped && propAnimator != null)
            {
                propAnimator.speed = 0f;
            }
        }

        /// <summary>
        /// Starting spin re-enables the Animator, with the speed floored at 0.01. A missing
        /// Animator is warned about once and the call is ignored.
        /// </summary>
        public void SetSpinning(bool spinning, string reason = null)
        {
            ResolveAnimator();
            if (propAnimator == null)
            {
                if (!_warnedMissingAnimator)
                {
                    _warnedMissingAnimator = true;
                    Debug.LogWarning("[Bundy] Chainsaw prop spin skipped: missing prop Animator.");
                }
                return;
            }

            if (spinning)
            {
                propAnimator.enabled = true;
                propAnimator.speed = Mathf.Max(0.01f, spinSpeed);
                // Played only once, so later calls resume the frozen pose instead of restarting
                // the clip.
                if (!_started && !string.IsNullOrEmpty(spinStateName))
                {
                    propAnimator.Play(spinStateName, 0, 0f);
                    _started = true;
                }
            }
            else
            {
                propAnimator.speed = 0f;
            }

            if (BundyLogGate.Allows(BundyLogCategory.Anim, 2))
            {
                Debug.Log("[Bundy] Chainsaw prop spin " + (spinning ? "started" : "stopped") + "; reason=" + (reason ?? "<none>") + ".");
            }
        }

        private void ResolveAnimator()
        {
            if (propAnimator == null)
            {
                // Also searches inactive children and this object itself.
                propAnimator = GetComponentInChildren<Animator>(true);
            }
        }
    }
}
