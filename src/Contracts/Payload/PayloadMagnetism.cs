using TelviVia.Contracts.PestControl;
using UnityEngine;

namespace TelviVia.Contracts.Payload
{
    // The magnet field's geometry: the outward direction is the magnet
    // point's forward axis flattened onto the horizontal plane, and the dock
    // pose sits just outside the magnet point, facing back at it.
    internal static class MagnetRule
    {
        internal const float Reach = 10f;
        internal const float DockRadius = 1f;
        private const float DockClearance = 0.04f;

        internal static Vector3 Outward(Transform magnetPoint)
        {
            return Outward(magnetPoint.rotation);
        }

        internal static Vector3 Outward(Quaternion magnetRotation)
        {
            // Flattened so a tilted magnet point still gives a horizontal direction; pointing
            // straight up or down flattens to zero.
            return Vector3.ProjectOnPlane(magnetRotation * Vector3.forward, Vector3.up).normalized;
        }

        internal static Pose Dock(Transform magnetPoint)
        {
            Vector3 outward = Outward(magnetPoint);
            // Faces back along -outward, toward the magnet.
            return new Pose(magnetPoint.position + outward * DockClearance, Quaternion.LookRotation(-outward, Vector3.up));
        }

        // A point is in the field when it lies on the outward side of the
        // magnet and within reach.
        internal static bool InField(Vector3 magnetPosition, Vector3 outward, float reach, Vector3 point)
        {
            Vector3 offset = point - magnetPosition;
            // Strictly positive dot product: points beside or behind the magnet are outside; reach
            // is compared squared.
            return Vector3.Dot(offset, outward) > 0f && offset.sqrMagnitude <= reach * reach;
        }

        internal static bool InField(IMagnetHost host, Vector3 point)
        {
            Transform magnetPoint = host.MagnetPoint;
            return magnetPoint != null && InField(magnetPoint.position, host.OutwardSide, host.Reach, point);
        }
    }

    // The ship's own magnet as a magnet host.
    internal sealed class PlayerShipMagnetHost : IMagnetHost
    {
        internal static readonly PlayerShipMagnetHost Instance = new PlayerShipMagnetHost();

        private PlayerShipMagnetHost() { }

        /// <summary>
        /// Needs the round, its magnet flag and a magnet point all present.
        /// </summary>
        public bool LeverOn
            => StartOfRound.Instance != null
            && StartOfRound.Instance.magnetOn
            && MagnetPoint != null;

        public Transform MagnetPoint
        {
            get
            {
                StartOfRound round = StartOfRound.Instance;
                return round != null ? round.magnetPoint : null;
            }
        }

        public Vector3 OutwardSide => MagnetRule.Outward(MagnetPoint);

        public float Reach => MagnetRule.Reach;

        public Pose DockPose => MagnetRule.Dock(MagnetPoint);
    }
}
