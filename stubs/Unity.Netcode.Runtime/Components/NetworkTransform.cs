// Stands in for Unity Netcode for GameObjects (Unity.Netcode.Components): NetworkTransform, server-authoritative on the local host, teleporting its transform in place.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace;

        public bool CanCommitToTransform => IsServer;

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (InLocalSpace)
            {
                transform.localPosition = newPosition;
                transform.localRotation = newRotation;
            }
            else
            {
                transform.SetPositionAndRotation(newPosition, newRotation);
            }
            transform.localScale = newScale;
        }
    }
}
