// Stands in for Unity Netcode for GameObjects (Unity.Netcode.Components): NetworkAnimator keeping its Animator and passing triggers to it.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkAnimator : NetworkBehaviour
    {
        [SerializeField]
        private Animator m_Animator;

        public Animator Animator
        {
            get => m_Animator;
            set => m_Animator = value;
        }

        public void SetTrigger(string triggerName) => m_Animator?.SetTrigger(triggerName);
        public void SetTrigger(int hash) => m_Animator?.SetTrigger(hash);
        public void ResetTrigger(string triggerName) => m_Animator?.ResetTrigger(triggerName);
        public void ResetTrigger(int hash) => m_Animator?.ResetTrigger(hash);
    }
}
