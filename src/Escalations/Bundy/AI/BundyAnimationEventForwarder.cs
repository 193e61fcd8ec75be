/*
 * Animation events raised on this object are passed on to the BundyAIBase found on it or its
 * parents. The lookup is done lazily and cached. If no AI is found, each event does nothing.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    public class BundyAnimationEventForwarder : MonoBehaviour
    {
        private BundyAIBase _ai;

        /// <summary>
        /// Looks up the parent AI on first use and again whenever the cached reference is null, so
        /// a missing AI is retried on later events.
        /// </summary>
        private BundyAIBase AI
        {
            get
            {
                if (_ai == null)
                {
                    _ai = GetComponentInParent<BundyAIBase>();
                }
                return _ai;
            }
        }

        public void OnAttackImpact()
        {
            AI?.OnAttackImpact();
        }

        public void OnAttackRecover()
        {
            AI?.OnAttackRecover();
        }

        public void OnFinisherGrab()
        {
            AI?.OnFinisherGrab();
        }

        public void OnFinisherImpact()
        {
            AI?.OnFinisherImpact();
        }

        public void OnFinisherEnd()
        {
            AI?.OnFinisherEnd();
        }

        public void OnFootstep()
        {
            AI?.OnFootstep();
        }

        public void OnPullStartDone()
        {
            AI?.OnPullStartDone();
        }

        public void OnStaggerEnd()
        {
            AI?.OnStaggerEnd();
        }
    }
}
