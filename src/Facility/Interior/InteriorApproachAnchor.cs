/*
 * Immutable value that records an approach placement: a central position, separate room-side and
 * approach-side positions, a rotation, a width and height, and a source string.
 */
using UnityEngine;

namespace TelviVia.Facility.Interior
{
  internal readonly struct InteriorApproachAnchor
  {
    internal readonly Vector3 Position;
    internal readonly Vector3 RoomSidePosition;
    internal readonly Vector3 ApproachSidePosition;
    internal readonly Quaternion Rotation;
    internal readonly float Width;
    internal readonly float Height;
    internal readonly string Source;

    /// <summary>
    /// Stores each argument unchanged in its field; no values are checked or derived here.
    /// </summary>
    internal InteriorApproachAnchor(Vector3 position, Vector3 roomSidePosition, Vector3 approachSidePosition,
      Quaternion rotation, float width, float height, string source)
    {
      Position = position;
      RoomSidePosition = roomSidePosition;
      ApproachSidePosition = approachSidePosition;
      Rotation = rotation;
      Width = width;
      Height = height;
      Source = source;
    }
  }
}
