/*
 * Immutable record of one thing blocking the payload cart: the blocker kind, an optional collider
 * name and a position.
 */
using UnityEngine;

namespace TelviVia.Contracts.Payload;

internal readonly struct PayloadCartBlocker
{
    internal readonly PayloadCartBlockerKind Kind;
    internal readonly string Collider;
    internal readonly Vector3 Pose;

    internal PayloadCartBlocker(PayloadCartBlockerKind kind, string collider, Vector3 pose)
    {
        Kind = kind;
        Collider = collider;
        Pose = pose;
    }

    public override string ToString()
    {
        // A null collider name prints as none.
        return $"{Kind}:{(Collider ?? "none")}";
    }
}
