/*
 * Holds buffers and results shared by PayloadCartRoute's calls, so that route proofs reuse their
 * arrays and paths, and later diagnostics can read the last refusal, blocker and detour attempts.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Contracts.Payload;

internal sealed class PayloadCartRouteScratch
{
    internal readonly Vector3[] Corners = new Vector3[PayloadCartRoute.MaxCorners];
    internal NavMeshPath Path, OnwardPath;
    internal int CornerCount;
    internal Vector3 WalkGoal;
    internal Vector3 RefusedAt, RefusedTo;
    /// <summary>
    /// One slot per detour side, filled up to DetourSides.
    /// </summary>
    internal readonly int[] DetourLeg = new int[2];
    internal readonly string[] DetourRefusal = new string[2];
    internal Vector3[] DetourLegCorners;
    internal readonly RaycastHit[] Hits = new RaycastHit[32];
    internal readonly Collider[] Overlaps = new Collider[32];
    internal Collider Blocker;
    internal int DetourSides;
}
