/*
 * Exposes what a magnet needs from its host: lever state, attach point, outward direction, reach
 * and docking pose.
 */
using UnityEngine;

namespace TelviVia.Contracts.Payload
{
    internal interface IMagnetHost
    {
        bool LeverOn { get; }

        Transform MagnetPoint { get; }

        Vector3 OutwardSide { get; }

        float Reach { get; }

        Pose DockPose { get; }
    }
}
