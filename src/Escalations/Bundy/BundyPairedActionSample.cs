/*
 * Serializable records of one timed sample of a paired action: attacker and victim anchor
 * positions, their difference, horizontal distance and a facing dot product.
 */
using System;

namespace TelviVia.Escalations.Bundy;

[Serializable]
internal sealed class BundyVector3Data
{
    public float x;
    public float y;
    public float z;
}

[Serializable]
internal sealed class BundyPairedActionSample
{
    public float normalizedTime;
    public float time;

    public BundyVector3Data attackerAnchor;
    public BundyVector3Data victimAnchor;
    public BundyVector3Data anchorDelta;

    public float horizontalDistance;
    public float facingDot;
}
