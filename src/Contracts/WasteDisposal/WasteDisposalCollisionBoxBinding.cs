/*
 * Serializable named box with a centre and size, so Unity can store collision box layouts.
 */
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal
{
    [System.Serializable]
    public struct WasteDisposalCollisionBoxBinding
    {
        public string Name;
        public Vector3 Center;
        public Vector3 Size;
    }
}
