/*
 * Calls Owner.UpdateAudioLate from Unity's LateUpdate and does nothing until Owner is assigned.
 */
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    internal sealed class BundyAudioLateTick : MonoBehaviour
    {
        internal BundyAIBase Owner;

        private void LateUpdate()
        {
            if (Owner == null)
            {
                return;
            }
            Owner.UpdateAudioLate();
        }
    }
}
