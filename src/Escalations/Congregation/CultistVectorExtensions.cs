using UnityEngine;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// Vector3 is a struct, so the receiver is a copy and the caller's vector is never changed.
    /// </summary>
    internal static class CultistVectorExtensions
    {
        // A fluent Y edit that returns the changed copy.
        internal static Vector3 WithCultY(this Vector3 value, float y)
        {
            value.y = y;
            return value;
        }
    }
}
