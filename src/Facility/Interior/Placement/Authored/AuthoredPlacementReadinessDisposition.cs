/*
 * Declares a four-value enum with no behaviour. Its default is Wait, the first member.
 */
using System;
using DunGen;
using DunGen.Graph;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelviVia.Facility.Interior;
using Object = UnityEngine.Object;
namespace TelviVia.Facility.Interior.Placement.Authored;
internal enum AuthoredPlacementReadinessDisposition
{
    Wait,
    LogAndWait,
    Ready,
    ProceedDegraded
}
