/*
 * Declares a combinable bit-flag set and two byte-sized enums, a delegate that returns success
 * along with an origin and a direction, and a one-method placement interface.
 */
using System;
using UnityEngine;
namespace TelviVia.Escalations.Bundy;
/// <summary>
/// The values are distinct powers of two, so they combine. For example, NewContact together with
/// Impact is 5, and None (0) means no bit is set.
/// </summary>
[Flags]
internal enum BundySawContactFlags : byte
{
    None = 0,
    NewContact = 1,
    NoMark = 2,
    Impact = 4,
    Stalled = 8
}
internal enum BundySawContactMaterial : byte
{
    None,
    Metal,
    Concrete,
    Wood,
    Flesh
}
internal enum BundyStrangerPresentation
{
    OriginalBody,
    EmployeeBody,
    SackOverOriginalBody
}
internal delegate bool BundyWoundPose(out Vector3 origin, out Vector3 direction);
internal interface IBundySawChopMarkPlacer
{
    bool TryPlace(float x, float y, float z);
}
