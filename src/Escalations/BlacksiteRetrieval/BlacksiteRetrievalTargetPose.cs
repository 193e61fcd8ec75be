/*
 * Immutable value bundling a world position and rotation with the network objects tied to a
 * retrieval target and a text label for where the pose came from.
 */
using Unity.Netcode;
using UnityEngine;
namespace TelviVia.Escalations.BlacksiteRetrieval;
internal readonly struct BlacksiteRetrievalTargetPose
{
    internal Vector3 Position { get; }
    internal Quaternion Rotation { get; }
    internal NetworkObject ExpectedTarget { get; }
    internal NetworkObject SecondaryTarget { get; }
    internal NetworkObject Drive { get; }
    internal string Source { get; }
    internal BlacksiteRetrievalTargetPose(
        Vector3 position,
        Quaternion rotation,
        NetworkObject expectedTarget,
        NetworkObject secondaryTarget,
        NetworkObject drive,
        string source)
    {
        Position = position;
        Rotation = rotation;
        ExpectedTarget = expectedTarget;
        SecondaryTarget = secondaryTarget;
        Drive = drive;
        // A null source is stored as an empty string, so Source is never null.
        Source = source ?? string.Empty;
    }
}
