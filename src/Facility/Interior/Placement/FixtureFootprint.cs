using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The volume a fixture claims, in the fixture's own frame: Size is width (x), height (y) and
    /// depth (z) around a floor pivot. BackPlaneOffset is how far the pivot sits in front of the
    /// wall it backs onto, VerticalOffset lifts (or, negative, hangs) the volume from the pivot,
    /// and the two clearances are the free space wanted in front of and around the body.
    /// </summary>
    internal readonly struct FixtureFootprint
    {
        internal readonly Vector3 Forward;
        internal readonly Vector3 Back;
        internal readonly Vector3 Up;
        internal readonly Vector3 Size;
        internal readonly float BackPlaneOffset;
        internal readonly float VerticalOffset;
        internal readonly float FrontClearance;
        internal readonly float BodyClearance;

        internal FixtureFootprint(
            Vector3 forward,
            Vector3 back,
            Vector3 up,
            Vector3 size,
            float backPlaneOffset,
            float verticalOffset,
            float frontClearance,
            float bodyClearance)
        {
            Forward = forward;
            Back = back;
            Up = up;
            Size = size;
            BackPlaneOffset = backPlaneOffset;
            VerticalOffset = verticalOffset;
            FrontClearance = frontClearance;
            BodyClearance = bodyClearance;
        }

        /// <summary>
        /// Centre of the claimed volume, for a fixture whose pivot stands at position.
        /// </summary>
        internal Vector3 VolumeCenter(Vector3 position, Quaternion rotation)
        {
            return position + rotation * (Up.normalized * (Size.y * 0.5f + VerticalOffset));
        }

        internal static FixtureFootprint LargeBackWall(
            float width,
            float height,
            float depth,
            float normalClearance,
            float frontClearance,
            float bodyClearance)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(width, height, depth),
                normalClearance,
                0f,
                frontClearance,
                bodyClearance);
        }

        /// <summary>
        /// A server-rack mainframe against a wall; frontClearance below 0.75 m is raised to it.
        /// </summary>
        internal static FixtureFootprint Mainframe(float frontClearance)
        {
            return LargeBackWall(2.4f, 2.6f, 1.2f, 0.635f, Mathf.Max(0.75f, frontClearance), 1.25f);
        }

        /// <summary>
        /// A company stash vault against a wall; frontClearance below 0.75 m is raised to it.
        /// </summary>
        internal static FixtureFootprint Vault(float frontClearance)
        {
            return LargeBackWall(1.8f, 2.2f, 1.4f, 0.735f, Mathf.Max(0.75f, frontClearance), 1.05f);
        }
    }
}
