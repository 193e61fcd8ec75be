// Stands in for Unity Netcode for GameObjects (Unity.Netcode.Components): NetworkAnimator keeping its Animator.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkAnimator : NetworkBehaviour
    {
        [SerializeField]
        private Animator m_Animator;

        private int[] m_TransitionHash = new int[1];

        public Animator Animator
        {
            get => m_Animator;
            set => m_Animator = value;
        }
    }
}
