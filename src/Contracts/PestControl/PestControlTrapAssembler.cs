/*
 * Builds a pest-control trap rig under a new root object. The rig has a platform, a four-sided
 * cage raised to a rest height, corner posts with winch heads and ropes, an optional lever and, on
 * the art-kit path, ceiling spotlights. Assemble first works out cage height, rest height and post
 * height from the ceiling clearance. It then tries the authored path, which clones named parts
 * from an art kit prefab, and falls back to primitive cubes if a part is missing or building
 * throws. On the authored path, clones queue in a static list between BeginDeferredArtParts and
 * TakeDeferredArtParts, and a coroutine on the resulting PestControlTrapPreview instantiates their
 * meshes over several frames. Both paths hand the cage transform, ropes, anchors, disabled seal
 * colliders and obstacles, and the lever trigger to the preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ZENRIRIXCore.Diagnostics;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;
using TelviVia.Experience.Scan;
using TelviVia.Facility.Interior;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace TelviVia.Contracts.PestControl
{
    internal static class PestControlTrapAssembler
    {
        /// <summary>
        /// Each name must resolve, by exact name, to a transform somewhere inside the art kit
        /// prefab. If any one is missing, TryBuildAuthored gives up and the primitive cube path is
        /// used instead.
        /// </summary>
        private static readonly string[] RequiredArtParts =
        {
            "PestTrap_Rail",
            "PestTrap_Stile",
            "PestTrap_MeshPanel",
            "PestTrap_Post",
            "PestTrap_PostBase",
            "PestTrap_WinchHead",
            "PestTrap_WinchControlBox",
            "PestTrap_PlatformTile",
            "PestTrap_PlatformEdge",
            "PestTrap_RopeEye",
            "PestTrap_LeverBase",
            "PestTrap_LeverArm",
            "PestTrap_CeilingLampMount",
            "PestTrap_CeilingLampHead"
        };

        /// <summary>
        /// These warning flags are static, so each warning is written at most once for the life of
        /// the process. _loggedAuthoredFailure is shared by the missing-part path and the exception
        /// path, so only the first of those two failures is ever reported.
        /// </summary>
        private static bool _loggedMissingArtKit;
        private static bool _loggedAuthoredFailure;
        private static bool _loggedOpenCeilingLamp;

        /// <summary>
        /// Default root object name, used by BuildLocalPreview and whenever Assemble is given a
        /// null or empty name.
        /// </summary>
        internal const string RootName = "ZENRIRIX_PestControlTrapPreview";
        internal const string NetworkedRootName = "PestControlTrapAssembly";

        private const float PlatformThickness = 0.1f;
        private const float PostSection = 0.15f;
        private const float PulleySection = 0.22f;
        private const float TargetPanelWidth = 1f;
        private const int BarsPerPanel = 5;
        private const float RailThickness = 0.06f;
        private const float BarThickness = 0.05f;
        private const float PanelDepth = 0.08f;
        /// <summary>
        /// Fractions of the lamp outset at which BuildAuthoredCeilingLights casts upward for a
        /// ceiling. They are tried in this order: the full outset first, then 80% and 60% of it,
        /// closer to the trap center.
        /// </summary>
        private static readonly float[] CeilingProbeInsets = { 1f, 0.8f, 0.6f };
        internal const float FenceDroppedBottom = 0.05f;
        /// <summary>
        /// The authored cage body is this much narrower than the platform, with a floor of 1 m: a
        /// 3.2 m footprint gives a 2.9 m cage.
        /// </summary>
        internal const float FenceInsetMeters = 0.3f;
        internal const float MinCageHeight = 1.8f;
        internal const float MaxCageHeight = 2.3f;
        /// <summary>
        /// Height the primitive winch box adds above its post, since that box spans postHeight to
        /// postHeight + 0.3. DeriveCageMetrics subtracts it so the winch top stays CeilingMargin
        /// below the ceiling.
        /// </summary>
        internal const float WinchHeadMeters = PostSection * 2f;
        private const float CableSlackMeters = 0.16f;
        /// <summary>
        /// DeriveCageMetrics reserves this much headroom above the cage and tries to leave
        /// MinWalkUnderMeters of room beneath the raised cage before clamping.
        /// </summary>
        internal const float RigHeadroomMeters = 0.46f;
        internal const float MinWalkUnderMeters = 1.95f;
        private const float MaxRestBottomMeters = 3.0f;
        /// <summary>
        /// Caps how far posts may rise above the cage top in DeriveCageMetrics; the lever trigger
        /// also uses this value as its height.
        /// </summary>
        private const float MaxCableRunMeters = 0.85f;
        // Fixture and beam must not press into the ceiling plane.
        private const float CeilingMargin = 0.12f;
        /// <summary>
        /// Floor for the ceiling clearance used both for the cage metrics and for the default lamp
        /// height. A lower measured clearance is treated as this value.
        /// </summary>
        internal const float RequiredCeilingMeters = 4.33f;
        internal const int CeilingLampCount = 4;
        internal const float CeilingLampOutsetMeters = 0.95f;
        internal const float CeilingLampReservationSideMeters = 0.7f;
        internal const float CeilingLampReservationHeightMeters = 0.65f;

        /// <summary>
        /// One rope material, created on first use by GetRopeMaterial and shared by every rope
        /// LineRenderer.
        /// </summary>
        private static Material _ropeMaterial;

        internal const float LeverReservationSideMeters = 1.5f;
        internal const float LeverReservationHeightMeters = 2.1f;

        internal const float LeverPullDegrees = 78f;
        /// <summary>
        /// Height of the lever arm pivot above the lever base on both paths. The arm geometry hangs
        /// under this pivot, so rotating the pivot swings the handle about the axle.
        /// </summary>
        private const float LeverAxleHeight = 0.95f;
        /// <summary>
        /// Layer given to the lever's interaction trigger object.
        /// </summary>
        private const int InteractLayer = 9;
        /// <summary>
        /// CPU budget per frame for instantiating queued art meshes. Each frame always instantiates
        /// at least one part, so a single slow part can go over this budget.
        /// </summary>
        private const double DeferredBuildMillisecondsPerFrame = 3d;

        /// <summary>
        /// While this is non-null, CloneArtPart queues mesh instantiation here instead of doing it
        /// at once. BeginDeferredArtParts creates it, and TakeDeferredArtParts or
        /// CancelDeferredArtParts hands it off or drops it, so it is only non-null during one
        /// TryBuildAuthored call.
        /// </summary>
        private static List<DeferredArtPart> _deferredParts;

        /// <summary>
        /// A pending clone: the template to copy, the already-placed host it goes under, the base
        /// of the instance name, and the texture tiling to apply.
        /// </summary>
        private readonly struct DeferredArtPart
        {
            internal DeferredArtPart(
                Transform template,
                Transform host,
                string partName,
                Vector2 tiling)
            {
                Template = template;
                Host = host;
                PartName = partName;
                Tiling = tiling;
            }

            internal Transform Template { get; }
            internal Transform Host { get; }
            internal string PartName { get; }
            internal Vector2 Tiling { get; }
        }

        /// <summary>
        /// Returns false with preview null when the art kit is absent, a required part is missing,
        /// or building throws; Assemble then builds primitives on the same root. On success every
        /// part host is placed at once while its mesh is queued, and the preview is marked as still
        /// assembling until the drain coroutine ends. center and yaw are only used for the ceiling
        /// lights, which are built in world space outside root.
        /// </summary>
        private static bool TryBuildAuthored(
            GameObject root,
            Vector3 center,
            float yaw,
            float side,
            float panelHeight,
            float restBottom,
            float postHeight,
            float ceilingClearance,
            bool interactive,
            bool withLever,
            Vector3 leverPosition,
            float leverYaw,
            out PestControlTrapPreview preview)
        {
            preview = null;

            GameObject artKit = ContractAssetLoader.PestControlTrapArtKitPrefab;
            if (artKit == null)
            {
                if (!_loggedMissingArtKit)
                {
                    _loggedMissingArtKit = true;
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.PestControl] Authored trap art is unavailable; using primitive visuals.");
                }

                return false;
            }

            // Lookups in this dictionary by part name are case-sensitive, matching the ordinal
            // search in FindArtPart.
            Dictionary<string, Transform> parts = new Dictionary<string, Transform>(StringComparer.Ordinal);
            for (int index = 0; index < RequiredArtParts.Length; index++)
            {
                Transform part = FindArtPart(artKit.transform, RequiredArtParts[index]);
                if (part == null)
                {
                    if (!_loggedAuthoredFailure)
                    {
                        _loggedAuthoredFailure = true;
                        ContractsBootstrap.Log?.LogWarning(
                            $"[MoonContracts.PestControl] Art kit is missing {RequiredArtParts[index]}; using primitive visuals.");
                    }

                    return false;
                }

                parts.Add(RequiredArtParts[index], part);
            }

            // Every authored child goes under AuthoredVisuals, so the catch block can remove all
            // of it with one Destroy call.
            GameObject visuals = new GameObject("AuthoredVisuals");
            visuals.transform.SetParent(root.transform, false);
            // Declared outside the try block so the catch block can destroy the lights if they
            // were created before the failure.
            GameObject lights = null;

            // From here until TakeDeferredArtParts, every CloneArtPart call only places an empty
            // host and queues its mesh.
            BeginDeferredArtParts();
            // Holds the colliders the rig builds itself. The strip after the drain destroys every
            // other collider under the visuals and under the lights.
            HashSet<Collider> keptColliders = new HashSet<Collider>();

            try
            {
                // The cage body is inset from the platform. For example, side 3.2 gives bodySide
                // 2.9, halfBody 1.45 and three panels per side (2.9 rounded), while side 1.1
                // clamps bodySide to 1 with one panel.
                float bodySide = Mathf.Max(1f, side - FenceInsetMeters);
                float halfBody = bodySide * 0.5f;
                int bodyNodesPerSide = Mathf.Max(1, Mathf.RoundToInt(bodySide / TargetPanelWidth));

                // The platform tile is stretched by side on two axes, and its tiling uses the same
                // values, so the texture repeats with the size instead of stretching.
                CloneArtPart(
                    parts["PestTrap_PlatformTile"],
                    visuals.transform,
                    "Platform",
                    Vector3.zero,
                    Quaternion.identity,
                    new Vector3(side, side, 1f),
                    new Vector2(side, side));
                // Platform collision is a separate box rather than the tile's own collider,
                // because art-kit colliders are stripped once the drain finishes. It joins
                // keptColliders so it survives that strip.
                if (interactive)
                {
                    keptColliders.Add(BuildAuthoredPlatformCollider(visuals.transform, side));
                }

                BuildAuthoredPlatformEdges(parts, visuals.transform, side);

                // Raised to restBottom so the cage hangs above the platform. Fence sides and rope
                // eyes are its children, so moving this one transform moves the whole cage and the
                // rope anchors together.
                GameObject fenceAssembly = new GameObject("FenceAssembly");
                fenceAssembly.transform.SetParent(visuals.transform, false);
                fenceAssembly.transform.localPosition = new Vector3(0f, restBottom, 0f);

                // The four fence sides fill these lists only when interactive; otherwise they
                // reach the preview empty.
                var authoredSealColliders = new List<Collider>(4);
                var authoredSealObstacles = new List<NavMeshObstacle>(4);
                BuildAuthoredFenceSide(
                    parts, fenceAssembly.transform, "North", new Vector3(0f, 0f, halfBody), 0f, bodySide, panelHeight,
                    bodyNodesPerSide, interactive, authoredSealColliders, authoredSealObstacles);
                BuildAuthoredFenceSide(
                    parts, fenceAssembly.transform, "South", new Vector3(0f, 0f, -halfBody), 180f, bodySide, panelHeight,
                    bodyNodesPerSide, interactive, authoredSealColliders, authoredSealObstacles);
                BuildAuthoredFenceSide(
                    parts, fenceAssembly.transform, "East", new Vector3(halfBody, 0f, 0f), 90f, bodySide, panelHeight,
                    bodyNodesPerSide, interactive, authoredSealColliders, authoredSealObstacles);
                BuildAuthoredFenceSide(
                    parts, fenceAssembly.transform, "West", new Vector3(-halfBody, 0f, 0f), 270f, bodySide, panelHeight,
                    bodyNodesPerSide, interactive, authoredSealColliders, authoredSealObstacles);

                // Each corner gets a base, a post scaled to postHeight, a winch head at the post
                // top, a control box and a rope eye on the cage top, with a rope drawn from winch
                // head to eye.
                LineRenderer[] ropes = new LineRenderer[4];
                Transform[] anchors = new Transform[4];
                Vector2[] offsets =
                {
                    new Vector2(halfBody, halfBody),
                    new Vector2(halfBody, -halfBody),
                    new Vector2(-halfBody, halfBody),
                    new Vector2(-halfBody, -halfBody)
                };
                for (int index = 0; index < offsets.Length; index++)
                {
                    Vector3 offset = new Vector3(offsets[index].x, 0f, offsets[index].y);
                    // Turns each corner piece toward its corner diagonal in root space; for
                    // example, the (+halfBody, +halfBody) corner looks toward +X +Z.
                    Quaternion headTurn = Quaternion.LookRotation(-(-offset.normalized), Vector3.up);
                    CloneArtPart(
                        parts["PestTrap_PostBase"], visuals.transform, $"PostBase{index}",
                        offset, headTurn, Vector3.one, Vector2.one);
                    CloneArtPart(
                        parts["PestTrap_Post"], visuals.transform, $"Post{index}",
                        offset, headTurn, new Vector3(1f, 1f, postHeight), new Vector2(1f, postHeight));

                    Transform winchHead = CloneArtPart(
                        parts["PestTrap_WinchHead"], visuals.transform, $"Winch{index}",
                        offset + Vector3.up * postHeight, headTurn, Vector3.one, Vector2.one);
                    // The control box sits 0.8 m below the post top, but never lower than 0.8 m
                    // above the platform; with postHeight 3.91 it lands at 3.11 m.
                    CloneArtPart(
                        parts["PestTrap_WinchControlBox"], visuals.transform, $"WinchControl{index}",
                        offset + Vector3.up * Mathf.Max(0.8f, postHeight - 0.8f), headTurn,
                        Vector3.one, Vector2.one);
                    // The eye is parented to fenceAssembly at panelHeight, so it rides on the cage
                    // top. The rope reads world positions right away, and these are already valid
                    // because hosts are placed before their meshes are instantiated.
                    Transform eye = CloneArtPart(
                        parts["PestTrap_RopeEye"], fenceAssembly.transform, $"RopeAnchor{index}",
                        new Vector3(offsets[index].x, panelHeight, offsets[index].y), headTurn,
                        Vector3.one, Vector2.one);
                    anchors[index] = eye;
                    ropes[index] = BuildAuthoredRope(
                        visuals.transform, $"Rope{index}", winchHead.position, eye.position);
                }

                InteractTrigger leverTrigger = null;
                Transform leverArm = null;
                if (withLever)
                {
                    // The lever is parented with world position kept and then placed by world
                    // position, so leverPosition and leverYaw are world values whatever root's
                    // transform is.
                    GameObject lever = new GameObject("Lever");
                    lever.transform.SetParent(visuals.transform, true);
                    lever.transform.SetPositionAndRotation(leverPosition, Quaternion.Euler(0f, leverYaw, 0f));
                    CloneArtPart(
                        parts["PestTrap_LeverBase"], lever.transform, "LeverBase",
                        Vector3.zero, Quaternion.identity, Vector3.one, Vector2.one);
                    // The arm hangs from its own pivot at LeverAxleHeight, and that pivot is what
                    // the preview receives, so rotating it swings the arm about the axle.
                    leverArm = new GameObject("LeverArmPivot").transform;
                    leverArm.SetParent(lever.transform, false);
                    leverArm.localPosition = new Vector3(0f, LeverAxleHeight, 0f);
                    CloneArtPart(
                        parts["PestTrap_LeverArm"], leverArm, "LeverArm",
                        Vector3.zero, Quaternion.identity, Vector3.one, Vector2.one);
                    if (interactive)
                    {
                        leverTrigger = BuildLeverTrigger(lever.transform);
                        BuildLeverScanNode(lever.transform);
                        // The lever's art meshes are still queued at this point, so the colliders
                        // found here are the interaction trigger box and the scan-node sphere.
                        // Recording them keeps the later strip from destroying them.
                        Collider[] existingColliders = lever.GetComponentsInChildren<Collider>(true);
                        for (int index = 0; index < existingColliders.Length; index++)
                        {
                            keptColliders.Add(existingColliders[index]);
                        }
                    }
                }

                // The seal colliders sit on the fence side roots and must survive the final strip,
                // so they join the kept set.
                if (interactive)
                {
                    for (int index = 0; index < authoredSealColliders.Count; index++)
                    {
                        keptColliders.Add(authoredSealColliders[index]);
                    }
                }

                // The lights are built at scene level in world space, not under root, and the
                // preview gets their transform through RegisterLighting.
                lights = BuildAuthoredCeilingLights(parts, center, yaw, side, ceilingClearance);
                preview = root.AddComponent<PestControlTrapPreview>();
                preview.Initialize(
                    fenceAssembly.transform, ropes, anchors, authoredSealColliders, authoredSealObstacles,
                    leverTrigger, restBottom, leverArm);
                preview.RegisterLighting(lights != null ? lights.transform : null);
                preview.FootprintMeters = side;
                preview.CageHeightMeters = panelHeight;
                preview.RestBottomMeters = restBottom;
                preview.PanelsPerSide = bodyNodesPerSide;
                if (withLever)
                {
                    preview.LeverPosition = leverPosition;
                }

                // Taking the queue clears the static list, so any clone made after this point is
                // synchronous. A non-empty queue marks the preview as still assembling and starts
                // the drain as a coroutine on the preview itself.
                List<DeferredArtPart> deferredParts = TakeDeferredArtParts();
                if (deferredParts != null
                    && deferredParts.Count > 0)
                {
                    preview.BeginDeferredAssembly();
                    preview.StartCoroutine(DrainDeferredArtParts(
                        deferredParts, preview, visuals, lights, keptColliders));
                }

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.PestControl] Authored trap visual assembled: " +
                    $"side={side:0.00}m panels={bodyNodesPerSide} " +
                    $"deferredParts={deferredParts?.Count ?? 0}.");
                return true;
            }
            catch (Exception exception)
            {
                // The queue is dropped first, so no later CloneArtPart call adds to a list nothing
                // will drain. Destroying visuals also removes every queued host, but the lights
                // are not under root and must be destroyed separately.
                CancelDeferredArtParts();
                if (lights != null)
                {
                    UnityEngine.Object.Destroy(lights);
                }

                UnityEngine.Object.Destroy(visuals);
                if (!_loggedAuthoredFailure)
                {
                    _loggedAuthoredFailure = true;
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.PestControl] Authored trap assembly failed; using primitive visuals: {exception.Message}");
                }

                preview = null;
                return false;
            }
        }

        /// <summary>
        /// A solid box the size of the platform whose center is half a thickness below root height,
        /// so its 0.1 m thickness spans -0.1 to 0 and its top face sits at the root.
        /// </summary>
        private static BoxCollider BuildAuthoredPlatformCollider(Transform parent, float side)
        {
            GameObject collision = new GameObject("PlatformCollision");
            collision.transform.SetParent(parent, false);
            BoxCollider collider = collision.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, -PlatformThickness * 0.5f, 0f);
            collider.size = new Vector3(side, PlatformThickness, side);
            collider.isTrigger = false;
            return collider;
        }

        /// <summary>
        /// One edge piece per platform side, each stretched along its local X by side and turned 0,
        /// 180, 90 or 270 degrees like the fence sides, so one template covers every edge.
        /// </summary>
        private static void BuildAuthoredPlatformEdges(
            Dictionary<string, Transform> parts, Transform parent, float side)
        {
            float half = side * 0.5f;
            CloneArtPart(
                parts["PestTrap_PlatformEdge"], parent, "PlatformEdgeNorth", new Vector3(0f, 0f, half), Quaternion.identity,
                new Vector3(side, 1f, 1f), new Vector2(side, 1f));
            CloneArtPart(
                parts["PestTrap_PlatformEdge"], parent, "PlatformEdgeSouth", new Vector3(0f, 0f, -half), Quaternion.Euler(0f, 180f, 0f),
                new Vector3(side, 1f, 1f), new Vector2(side, 1f));
            CloneArtPart(
                parts["PestTrap_PlatformEdge"], parent, "PlatformEdgeEast", new Vector3(half, 0f, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(side, 1f, 1f), new Vector2(side, 1f));
            CloneArtPart(
                parts["PestTrap_PlatformEdge"], parent, "PlatformEdgeWest", new Vector3(-half, 0f, 0f), Quaternion.Euler(0f, 270f, 0f),
                new Vector3(side, 1f, 1f), new Vector2(side, 1f));
        }

        /// <summary>
        /// Lays out one side in its own frame: the side root sits at the edge center turned by yaw,
        /// and parts run along local X from -side/2 to +side/2. Each panel gets a mesh plus bottom,
        /// middle and top rails, and stiles go at all panelsPerSide + 1 seams, ends included. For
        /// example, side 2.9 with three panels gives span 0.9667, panel centers -0.9667, 0 and
        /// 0.9667, and stiles at -1.45, -0.4833, 0.4833 and 1.45.
        /// </summary>
        private static void BuildAuthoredFenceSide(
            Dictionary<string, Transform> parts,
            Transform fenceRoot,
            string sideName,
            Vector3 localCenter,
            float yaw,
            float side,
            float panelHeight,
            int panelsPerSide,
            bool interactive,
            List<Collider> sealColliders,
            List<NavMeshObstacle> sealObstacles)
        {
            GameObject sideRoot = new GameObject("Fence" + sideName);
            sideRoot.transform.SetParent(fenceRoot, false);
            sideRoot.transform.localPosition = localCenter;
            sideRoot.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            float span = side / panelsPerSide;

            for (int panelIndex = 0; panelIndex < panelsPerSide; panelIndex++)
            {
                float x = -side * 0.5f + span * (panelIndex + 0.5f);
                CloneArtPart(
                    parts["PestTrap_MeshPanel"], sideRoot.transform, "MeshPanel" + panelIndex,
                    new Vector3(x, 0f, 0f), Quaternion.identity,
                    new Vector3(span, 1f, panelHeight), new Vector2(span, panelHeight));
                CloneArtPart(
                    parts["PestTrap_Rail"], sideRoot.transform, "RailBottom" + panelIndex,
                    new Vector3(x, 0f, 0f), Quaternion.identity,
                    new Vector3(span, 1f, 1f), new Vector2(span, 1f));
                CloneArtPart(
                    parts["PestTrap_Rail"], sideRoot.transform, "RailMiddle" + panelIndex,
                    new Vector3(x, panelHeight * 0.5f, 0f), Quaternion.identity,
                    new Vector3(span, 1f, 1f), new Vector2(span, 1f));
                CloneArtPart(
                    parts["PestTrap_Rail"], sideRoot.transform, "RailTop" + panelIndex,
                    new Vector3(x, panelHeight, 0f), Quaternion.identity,
                    new Vector3(span, 1f, 1f), new Vector2(span, 1f));
            }

            for (int post = 0; post <= panelsPerSide; post++)
            {
                float x = -side * 0.5f + span * post;
                CloneArtPart(
                    parts["PestTrap_Stile"], sideRoot.transform, "Stile" + post,
                    new Vector3(x, 0f, 0f), Quaternion.identity,
                    new Vector3(1f, 1f, panelHeight), new Vector2(1f, panelHeight));
            }

            if (!interactive)
            {
                return;
            }

            // One seal box covers the whole side, 0.2 m deep and panelHeight tall, and starts
            // disabled; like the obstacle, it reaches the preview through the seal lists.
            BoxCollider authoredSealCollider = sideRoot.AddComponent<BoxCollider>();
            authoredSealCollider.center = new Vector3(0f, panelHeight * 0.5f, 0f);
            authoredSealCollider.size = new Vector3(side, panelHeight, 0.19999999f);
            authoredSealCollider.enabled = false;
            sealColliders.Add(authoredSealCollider);

            NavMeshObstacle obstacle = AddSealObstacle(sideRoot, side, panelHeight);
            if (obstacle != null)
            {
                sealObstacles.Add(obstacle);
            }
        }

        /// <summary>
        /// A two-point line in world space. Because useWorldSpace is true, moving the rope object
        /// or its parents does not move the line; the endpoints stay where they are set here until
        /// SetPosition is called again.
        /// </summary>
        private static LineRenderer BuildAuthoredRope(
            Transform parent, string name, Vector3 start, Vector3 end)
        {
            GameObject rope = new GameObject(name);
            rope.transform.SetParent(parent, false);
            LineRenderer line = rope.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = 0.035f;
            line.numCapVertices = 2;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = RopeColor;
            line.endColor = RopeColor;
            line.sharedMaterial = GetRopeMaterial();
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            return line;
        }

        /// <summary>
        /// Builds one lamp per spoke (forward, back, right and left, turned by yaw), side/2 + 0.95
        /// m from the trap center. Each spoke searches upward for a ceiling. With a hit the lamp
        /// gets a mount and a head at the hit point; without one it stays at a default height with
        /// only a bare spot light. Every light aims from 0.28 m below its ceiling point toward 0.35
        /// m above the trap center.
        /// </summary>
        private static GameObject BuildAuthoredCeilingLights(
            Dictionary<string, Transform> parts,
            Vector3 center,
            float yaw,
            float side,
            float ceilingClearance)
        {
            GameObject lights = new GameObject("PestControlTrapCeilingLights");
            Quaternion spokeRotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3[] spokes =
            {
                spokeRotation * Vector3.forward,
                spokeRotation * Vector3.back,
                spokeRotation * Vector3.right,
                spokeRotation * Vector3.left
            };
            // For example, side 3.2 puts each lamp 1.6 + 0.95 = 2.55 m out along its spoke.
            float outset = side * 0.5f + CeilingLampOutsetMeters;
            StartOfRound start = StartOfRound.Instance;
            // Without StartOfRound the mask is -1, so the raycasts test every layer.
            int mask = start != null ? start.collidersAndRoomMaskAndDefault : -1;

            for (int index = 0; index < spokes.Length; index++)
            {
                // Fallback point used when no probe hits: at the full outset and max(4.33,
                // ceilingClearance) above center, for example 4.33 m up when the clearance is 3.9.
                Vector3 ceilingPoint =
                    center + spokes[index] * outset + Vector3.up
                    * Mathf.Max(RequiredCeilingMeters, ceilingClearance);
                bool remainedUnderCeilingCoverage = false;
                // Probes go from the outermost inset inward and stop at the first hit. The lamp is
                // pulled in to 80% or 60% of the outset (2.04 or 1.53 m for a 2.55 m outset) only
                // when no ceiling is found farther out.
                for (int probe = 0;
                    probe < CeilingProbeInsets.Length && !remainedUnderCeilingCoverage;
                    probe++)
                {
                    Vector3 probeOrigin = center + spokes[index] *
                        (outset * CeilingProbeInsets[probe]);
                    InteriorAnchorService.RecordPhysicsQuery(1);
                    // The cast starts 0.1 m above the probe point, reaches 12 m and ignores
                    // triggers; the hit point itself becomes the fixture position.
                    if (Physics.Raycast(
                            probeOrigin + Vector3.up * PlatformThickness,
                            Vector3.up, out RaycastHit hit, 12f,
                            mask, QueryTriggerInteraction.Ignore))
                    {
                        ceilingPoint = hit.point;
                        remainedUnderCeilingCoverage = true;
                    }
                }
                GameObject fixture = new GameObject($"CeilingLamp{index}");
                fixture.transform.SetParent(lights.transform, false);
                fixture.transform.position = ceilingPoint;

                // The warning fires once per process, for the first uncovered lamp only. Later
                // uncovered lamps are still built with a light but with no mount or head.
                if (!remainedUnderCeilingCoverage && !_loggedOpenCeilingLamp)
                {
                    _loggedOpenCeilingLamp = true;
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.PestControl] No ceiling above a trap lamp spoke; lighting it without a fixture.");
                }

                if (remainedUnderCeilingCoverage)
                {
                    CloneArtPart(
                        parts["PestTrap_CeilingLampMount"], fixture.transform, "Mount",
                        Vector3.zero, Quaternion.identity, Vector3.one, Vector2.one);
                }

                Vector3 beamSource = ceilingPoint + Vector3.down * 0.28f;
                Vector3 toCenter = center + Vector3.up * 0.35f - beamSource;
                // If the beam source and the aim point are within 1 cm of each other (squared
                // length 0.0001), there is no usable direction, so the light points straight down
                // instead.
                bool hasReversal = toCenter.sqrMagnitude > 0.0001f;
                Vector3 stickingDirection = hasReversal ? toCenter.normalized : Vector3.down;
                // LookRotation turns the head's forward toward the trap. The extra -90 degrees
                // about X then makes the head's local down axis point along the beam instead.
                Quaternion authoredDirection = hasReversal
                    ? Quaternion.LookRotation(stickingDirection, Vector3.up)
                    * Quaternion.Euler(-90f, 0f, 0f)
                    : Quaternion.identity;
                // CloneArtPart takes a local rotation, so the world aim is converted into the
                // fixture's frame; this keeps the aim in world terms whatever rotation the fixture
                // has.
                Quaternion stickingRotation =
                    Quaternion.Inverse(fixture.transform.rotation) * authoredDirection;
                if (remainedUnderCeilingCoverage)
                {
                    CloneArtPart(
                        parts["PestTrap_CeilingLampHead"], fixture.transform, "Head",
                        fixture.transform.InverseTransformPoint(beamSource),
                        stickingRotation, Vector3.one, Vector2.one);
                }

                GameObject spotObject = new GameObject("SpotLight");
                spotObject.transform.SetParent(fixture.transform, false);
                spotObject.transform.position = beamSource;
                // Euler(90, 0, 0) is the straight-down fallback, because a spot light's beam runs
                // along its forward axis.
                spotObject.transform.rotation = hasReversal
                    ? Quaternion.LookRotation(stickingDirection, Vector3.up)
                    : Quaternion.Euler(90f, 0f, 0f);

                Light spot = spotObject.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.color = new Color(1f, 0.83f, 0.58f);
                spot.intensity = 9f;
                // The range grows with the clearance as max(7, clearance + 2): 7 m at 4.33 m, 8 m
                // at 6 m.
                spot.range = Mathf.Max(7f, ceilingClearance + 2f);
                spot.spotAngle = 62f;
                spot.innerSpotAngle = 36f;
                spot.shadows = LightShadows.None;
            }

            return lights;
        }

        /// <summary>
        /// The host carries the template's own local rotation and scale combined with the requested
        /// ones. The mesh instance later sits under it at identity with unit scale, so the
        /// template's transform is applied exactly once. For example, a template scaled (0.5, 1, 1)
        /// asked for (2.9, 1, 1) gives a host scale of (1.45, 1, 1). The returned transform is
        /// already placed even when its mesh is only queued.
        /// </summary>
        private static Transform CloneArtPart(
            Transform template,
            Transform parent,
            string name,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 scale,
            Vector2 tiling)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = localPosition;
            host.transform.localRotation = localRotation * template.localRotation;
            host.transform.localScale = Vector3.Scale(template.localScale, scale);

            DeferredArtPart deferredPart = new DeferredArtPart(
                template, host.transform, name, tiling);
            if (_deferredParts != null)
            {
                _deferredParts.Add(deferredPart);
                return host.transform;
            }

            // No queue means no sliced coroutine owns completion. Preserve a
            // complete synchronous clone instead of exposing an incomplete one.
            InstantiateDeferredArtPart(deferredPart);
            // In the synchronous case the instance's colliders are stripped at once. The kept set
            // is null because nothing has been recorded to keep.
            StripArtKitColliders(host, null);
            return host.transform;
        }

        /// <summary>
        /// Tiling is set per renderer through a MaterialPropertyBlock, so the art kit's shared
        /// materials stay unchanged. The same scale, with zero offset, is written under four common
        /// texture-transform names so it applies whichever naming the shader uses. SetPropertyBlock
        /// replaces any block the renderer already had.
        /// </summary>
        private static void ApplyAuthoredTiling(GameObject instance, Vector2 tiling)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetVector("_BaseColorMap_ST", new Vector4(tiling.x, tiling.y, 0f, 0f));
            block.SetVector("_MainTex_ST", new Vector4(tiling.x, tiling.y, 0f, 0f));
            block.SetVector("_NormalMap_ST", new Vector4(tiling.x, tiling.y, 0f, 0f));
            block.SetVector("_BumpMap_ST", new Vector4(tiling.x, tiling.y, 0f, 0f));

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                renderers[index].SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// A depth-first search that checks the node itself before its children, in child order,
        /// and returns the first exact-name match. A name that appears twice resolves to the
        /// earlier one; a null root or no match gives null.
        /// </summary>
        private static Transform FindArtPart(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, name, StringComparison.Ordinal))
            {
                return root;
            }

            for (int index = 0; index < root.childCount; index++)
            {
                Transform match = FindArtPart(root.GetChild(index), name);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Only BuildLocalPreview sets this. Traps built through Build are not tracked here, and
        /// Clear only removes the tracked one.
        /// </summary>
        internal static PestControlTrapPreview Current { get; private set; }
        internal static bool IsBuilt => Current != null;

        /// <summary>
        /// Works down from the ceiling, which is floored at RequiredCeilingMeters. It takes off the
        /// ceiling margin and rig headroom, sizes the cage to leave walk-under room, puts the cage
        /// bottom at what is left, and lets posts rise to the winch limit or the cable limit,
        /// whichever is lower. At 4.33 m: available 3.75, cage 1.8, rest 1.95, post min(3.91, 4.6)
        /// = 3.91. At 6 m: available 5.42, cage 2.3, rest clamp(3.12) = 3.0, post min(5.58, 6.15) =
        /// 5.58.
        /// </summary>
        internal static void DeriveCageMetrics(
            float ceilingClearanceMeters, out float cageHeight, out float restBottom,
            out float postHeight)
        {
            float clearance = Mathf.Max(RequiredCeilingMeters, ceilingClearanceMeters);
            float availableFence = clearance - CeilingMargin - RigHeadroomMeters;
            cageHeight = Mathf.Clamp(availableFence - MinWalkUnderMeters, MinCageHeight, MaxCageHeight);
            restBottom = Mathf.Clamp(availableFence - cageHeight, 0.45000002f, MaxRestBottomMeters);
            postHeight = Mathf.Min(clearance - CeilingMargin - WinchHeadMeters, restBottom + cageHeight + MaxCableRunMeters);
        }

        /// <summary>
        /// Unity carries out Destroy at the end of the frame, so the old trap's objects still exist
        /// briefly after Current is set to null.
        /// </summary>
        internal static void Clear()
        {
            if (Current != null)
            {
                UnityEngine.Object.Destroy(Current.gameObject);
            }

            Current = null;
        }

        /// <summary>
        /// Always clears first, so an invalid placement leaves no preview at all. The preview is
        /// never interactive, so none of the interaction pieces are built. The lever appears only
        /// when the placement validated it, and its yaw is the Y Euler angle of the placement's
        /// lever rotation.
        /// </summary>
        internal static PestControlTrapPreview BuildLocalPreview(PestControlTrapPlacement placement)
        {
            Clear();
            if (placement == null || !placement.HasResult)
            {
                return null;
            }

            Current = Assemble(
                null, RootName, placement.Center, placement.Yaw, placement.FootprintMeters,
                placement.CeilingClearanceMeters, false,
                placement.LeverValidated,
                placement.LeverPosition, placement.LeverRotation.eulerAngles.y);
            return Current;
        }

        /// <summary>
        /// Always includes the lever and lets the caller choose the parent and interactivity; the
        /// result is not stored in Current.
        /// </summary>
        internal static PestControlTrapPreview Build(
            Transform parent, string rootName, Vector3 center, float yaw,
            float footprintMeters, float ceilingClearanceMeters, bool interactive,
            Vector3 leverPosition, float leverYaw)
            => Assemble(parent, rootName, center, yaw, footprintMeters, ceilingClearanceMeters,
                interactive, true, leverPosition, leverYaw);

        /// <summary>
        /// The root is placed at center and turned by yaw, and nearly everything else is laid out
        /// in root-local space. The footprint is clamped to at least 1.5 m and at most the placer's
        /// maximum before either path runs. If the authored path fails, primitive cubes go under
        /// the same root, with fence sides on the full platform edge rather than inset.
        /// </summary>
        private static PestControlTrapPreview Assemble(
            Transform parent, string rootName, Vector3 center, float yaw,
            float footprintMeters, float ceilingClearanceMeters, bool interactive,
            bool withLever, Vector3 leverPosition, float leverYaw)
        {
            DeriveCageMetrics(
                ceilingClearanceMeters, out float cageHeight, out float restBottom, out float postHeight);
            float side = Mathf.Clamp(footprintMeters, 1.5f, PestControlTrapPlacer.MaxFootprintMeters);
            float half = side * 0.5f;
            Quaternion yawRotation = Quaternion.Euler(0f, yaw, 0f);

            GameObject root = new GameObject(string.IsNullOrEmpty(rootName) ? RootName : rootName);
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            root.transform.SetPositionAndRotation(center, yawRotation);

            if (TryBuildAuthored(
                    root, center, yaw, side, cageHeight, restBottom, postHeight,
                    ceilingClearanceMeters, interactive, withLever, leverPosition, leverYaw,
                    out PestControlTrapPreview authoredPreview))
            {
                return authoredPreview;
            }

            // The primitive platform is 0.1 m thick and centered on the root, so its top is 0.05 m
            // above root height. Its collision comes from the BoxCollider added below, because
            // CreateBox destroys the cube's own collider.
            Transform platform = CreateBox(
                root.transform, "Platform", Vector3.zero, Quaternion.identity,
                new Vector3(side, PlatformThickness, side), PlatformColor);
            if (interactive)
            {
                platform.gameObject.AddComponent<BoxCollider>().isTrigger = false;
            }

            GameObject fenceAssembly = new GameObject("FenceAssembly");
            fenceAssembly.transform.SetParent(root.transform, false);
            fenceAssembly.transform.localPosition = new Vector3(0f, restBottom, 0f);

            // The panel count is the side length rounded to whole metres, with a minimum of one:
            // 3.2 gives three panels.
            int panelsPerSide = Mathf.Max(1, Mathf.RoundToInt(side / TargetPanelWidth));
            var fenceSealColliders = new List<Collider>(4);
            var fenceSealObstacles = new List<NavMeshObstacle>(4);
            BuildFenceSide(fenceAssembly.transform, "North", new Vector3(0f, 0f, half), 0f, side, cageHeight, panelsPerSide, interactive, fenceSealColliders, fenceSealObstacles);
            BuildFenceSide(fenceAssembly.transform, "South", new Vector3(0f, 0f, -half), 180f, side, cageHeight, panelsPerSide, interactive, fenceSealColliders, fenceSealObstacles);
            BuildFenceSide(fenceAssembly.transform, "East", new Vector3(half, 0f, 0f), 90f, side, cageHeight, panelsPerSide, interactive, fenceSealColliders, fenceSealObstacles);
            BuildFenceSide(fenceAssembly.transform, "West", new Vector3(-half, 0f, 0f), 270f, side, cageHeight, panelsPerSide, interactive, fenceSealColliders, fenceSealObstacles);

            LineRenderer[] ropes = new LineRenderer[4];
            Transform[] anchors = new Transform[4];
            Vector2[] offsets =
            {
                new Vector2(half, half), new Vector2(half, -half),
                new Vector2(-half, half), new Vector2(-half, -half)
            };
            for (int index = 0; index < offsets.Length; index++)
            {
                Vector3 offset = new Vector3(offsets[index].x, 0f, offsets[index].y);

                // Winch frame rises independently of the trap floor & fence.
                CreateBox(root.transform, $"Post{index}", offset + new Vector3(0f, postHeight * 0.5f, 0f),
                    Quaternion.identity, new Vector3(PostSection, postHeight, PostSection), PostColor);
                // The post cube is centered at half its height, so it spans 0 to postHeight. The
                // winch box is centered at postHeight + 0.15 and is 0.3 tall, so its top is
                // postHeight + WinchHeadMeters, which DeriveCageMetrics keeps CeilingMargin below
                // the ceiling (3.91 + 0.3 = 4.21 at 4.33 m).
                Transform winchHead = CreateBox(
                    root.transform, $"Winch{index}", offset + new Vector3(0f, postHeight + PostSection, 0f),
                    Quaternion.identity, new Vector3(PulleySection, 0.3f, PulleySection), PostColor);

                // An empty child of fenceAssembly at cage-top height, so its world height is
                // restBottom + cageHeight (3.75 m in the 4.33 m example) and it moves with the
                // cage.
                GameObject anchor = new GameObject($"RopeAnchor{index}");
                anchor.transform.SetParent(fenceAssembly.transform, false);
                anchor.transform.localPosition = new Vector3(offsets[index].x, cageHeight, offsets[index].y);
                anchors[index] = anchor.transform;

                GameObject rope = new GameObject($"Rope{index}");
                rope.transform.SetParent(root.transform, false);
                // Set up like BuildAuthoredRope; both ends are fixed once from the current world
                // positions.
                LineRenderer line = rope.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.widthMultiplier = 0.035f;
                line.numCapVertices = 2;
                line.alignment = LineAlignment.View;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.startColor = RopeColor;
                line.endColor = RopeColor;
                line.sharedMaterial = GetRopeMaterial();
                line.SetPosition(0, winchHead.position);
                line.SetPosition(1, anchors[index].position);
                ropes[index] = line;
            }

            InteractTrigger leverTrigger = null;
            Transform leverArm = null;
            if (withLever)
            {
                BuildLever(root.transform, leverPosition, leverYaw, interactive,
                    out leverTrigger, out leverArm);
            }

            // Nothing on this path is deferred and no lighting is registered, so the preview is
            // complete when it is returned.
            PestControlTrapPreview preview = root.AddComponent<PestControlTrapPreview>();
            preview.Initialize(
                fenceAssembly.transform, ropes, anchors, fenceSealColliders,
                fenceSealObstacles, leverTrigger, restBottom, leverArm);
            preview.FootprintMeters = side;
            preview.CageHeightMeters = cageHeight;
            preview.RestBottomMeters = restBottom;
            preview.PanelsPerSide = panelsPerSide;
            if (withLever)
            {
                preview.LeverPosition = leverPosition;
            }

            return preview;
        }

        /// <summary>
        /// Same layout as the authored side, except that the last panel's width is the distance
        /// left to +side/2, so rounding in span cannot leave a gap or an overlap at the end. For
        /// example, side 3.2 with three panels gives span 1.0667 and panels centered at -1.0667, 0
        /// and 1.0667.
        /// </summary>
        private static void BuildFenceSide(
            Transform fenceRoot,
            string sideName,
            Vector3 localCenter,
            float yaw,
            float side,
            float panelHeight,
            int panelsPerSide,
            bool interactive,
            List<Collider> sealColliders,
            List<NavMeshObstacle> sealObstacles)
        {
            GameObject sideRoot = new GameObject("Fence" + sideName);
            sideRoot.transform.SetParent(fenceRoot, false);
            sideRoot.transform.localPosition = localCenter;
            sideRoot.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            float span = side / panelsPerSide;
            float x = -side * 0.5f;
            for (int panelIndex = 0; panelIndex < panelsPerSide; panelIndex++)
            {
                float width = panelIndex == panelsPerSide - 1 ? side * 0.5f - x : span;
                float localX = x + width * 0.5f;
                BuildPanel(sideRoot.transform, "Panel" + panelIndex, localX, width, panelHeight);
                x += width;
            }

            if (!interactive)
            {
                return;
            }

            // The seal box and the carving obstacle match the authored side and also start
            // disabled.
            BoxCollider collider = sideRoot.gameObject.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, panelHeight * 0.5f, 0f);
            collider.size = new Vector3(side, panelHeight, 0.19999999f);
            collider.isTrigger = false;
            collider.enabled = false;
            sealColliders.Add(collider);

            NavMeshObstacle obstacle = AddSealObstacle(sideRoot, side, panelHeight);
            if (obstacle != null)
            {
                sealObstacles.Add(obstacle);
            }
        }

        /// <summary>
        /// The obstacle is 0.28 m deep, a little thicker than the 0.2 m seal collider, carves the
        /// navmesh only while stationary, and starts disabled. Any exception is logged and turned
        /// into null, so that side has no obstacle and the list can end up with fewer than four.
        /// </summary>
        private static NavMeshObstacle AddSealObstacle(GameObject sideRoot, float side, float panelHeight)
        {
            try
            {
                NavMeshObstacle obstacle = sideRoot.AddComponent<NavMeshObstacle>();
                obstacle.shape = NavMeshObstacleShape.Box;
                obstacle.center = new Vector3(0f, panelHeight * 0.5f, 0f);
                obstacle.size = new Vector3(side, panelHeight, 0.28f);
                obstacle.carving = true;
                obstacle.carveOnlyStationary = true;
                obstacle.enabled = false;
                return obstacle;
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.PestControl] Could not add a trap NavMeshObstacle: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// The panel origin is at the fence bottom. The top and bottom rails are 0.06 m thick and
        /// flush with the panel's top and bottom, the thinner middle rail is centered at half
        /// height, and five bars sit at the centers of five equal slices of the width.
        /// </summary>
        private static void BuildPanel(
            Transform sideRoot, string panelName, float localX, float width, float panelHeight)
        {
            GameObject panel = new GameObject(panelName);
            panel.transform.SetParent(sideRoot, false);
            panel.transform.localPosition = new Vector3(localX, 0f, 0f);

            CreateBox(
                panel.transform, "RailBottom", new Vector3(0f, RailThickness * 0.5f, 0f), Quaternion.identity,
                new Vector3(width, RailThickness, PanelDepth), FrameColor);
            CreateBox(
                panel.transform, "RailTop", new Vector3(0f, panelHeight - RailThickness * 0.5f, 0f), Quaternion.identity,
                new Vector3(width, RailThickness, PanelDepth), FrameColor);
            CreateBox(
                panel.transform, "RailMid", new Vector3(0f, panelHeight * 0.5f, 0f), Quaternion.identity,
                new Vector3(width, 0.048f, 0.068f), FrameColor);

            // Bars start on top of the bottom rail and are panelHeight - 0.12 tall, so they end at
            // the underside of the top rail: at 1.8 m they span 0.06 to 1.74.
            float barHeight = panelHeight - CeilingMargin;
            for (int barIndex = 0; barIndex < BarsPerPanel; barIndex++)
            {
                // For example, a panel width of 1.0667 puts the bar centers at -0.4267, -0.2133,
                // 0, 0.2133 and 0.4267.
                float localBarX = -width * 0.5f + width * ((barIndex + 0.5f) / BarsPerPanel);
                CreateBox(
                    panel.transform, "Bar" + barIndex,
                    new Vector3(localBarX, RailThickness + barHeight * 0.5f, 0f), Quaternion.identity,
                    new Vector3(BarThickness, barHeight, BarThickness), BarColor);
            }
        }

        /// <summary>
        /// The base and post go on the lever root, and the handle and grip go under a separate arm
        /// at axle height so the arm can pivot. The trigger and scan node are added only when
        /// interactive; otherwise trigger stays null.
        /// </summary>
        private static void BuildLever(
            Transform root, Vector3 leverPosition, float leverYaw, bool interactive,
            out InteractTrigger trigger, out Transform leverArm)
        {
            trigger = null;
            leverArm = null;

            GameObject lever = new GameObject("Lever");
            lever.transform.SetParent(root, true);
            lever.transform.SetPositionAndRotation(leverPosition, Quaternion.Euler(0f, leverYaw, 0f));

            CreateBox(lever.transform, "LeverBase", new Vector3(0f, PlatformThickness, 0f), Quaternion.identity,
                new Vector3(0.36f, 0.2f, 0.36f), PostColor);
            CreateBox(lever.transform, "LeverPost", new Vector3(0f, 0.55f, 0f), Quaternion.identity,
                new Vector3(0.12f, 0.9f, 0.12f), PostColor);

            leverArm = new GameObject("LeverArm").transform;
            leverArm.SetParent(lever.transform, false);
            leverArm.localPosition = new Vector3(0f, LeverAxleHeight, 0f);
            leverArm.localRotation = Quaternion.identity;
            CreateBox(leverArm, "LeverHandle", new Vector3(0f, 0.3f, 0f), Quaternion.identity,
                new Vector3(0.07f, 0.6f, 0.07f), LeverColor);
            CreateBox(leverArm, "LeverGrip", new Vector3(0f, 0.62f, 0f), Quaternion.identity,
                new Vector3(0.1f, PostSection, 0.1f), LeverColor);

            if (!interactive)
            {
                return;
            }

            trigger = BuildLeverTrigger(lever.transform);
            BuildLeverScanNode(lever.transform);
        }

        /// <summary>
        /// The trigger box is 0.9 by 1.5 by 0.9 m, centered 0.85 m above and 0.15 m in front of the
        /// lever base on local +Z, and is put on the interact layer and tag. Its playerPositionNode
        /// is the stand node built below, and disabledHoverTip is the text it shows while disabled.
        /// </summary>
        private static InteractTrigger BuildLeverTrigger(Transform lever)
        {
            GameObject triggerObject = new GameObject("InteractionTrigger");
            triggerObject.transform.SetParent(lever, false);
            triggerObject.transform.localPosition = new Vector3(0f, MaxCableRunMeters, PostSection);
            triggerObject.layer = InteractLayer;
            SetTagSafe(triggerObject, "InteractTrigger");

            BoxCollider triggerCollider = triggerObject.AddComponent<BoxCollider>();
            triggerCollider.size = new Vector3(0.9f, 1.5f, 0.9f);
            triggerCollider.isTrigger = true;

            InteractTrigger trigger = triggerObject.AddComponent<InteractTrigger>();
            InteractTriggerSetup.ConfigureCommonTrigger(trigger, false, 0.5f, true);
            trigger.twoHandedItemAllowed = false;
            trigger.cooldownTime = 0.6f;
            InteractPrompt.Set(trigger, "Release trap", false);
            trigger.disabledHoverTip = "[ Rearming... ]";
            trigger.playerPositionNode = BuildLeverStandNode(lever);
            return trigger;
        }

        /// <summary>
        /// The stand node is 0.85 m in front of the lever on local +Z, turned 180 degrees so its
        /// forward faces back toward the lever.
        /// </summary>
        private static Transform BuildLeverStandNode(Transform lever)
        {
            GameObject stand = new GameObject("LeverStandNode");
            stand.transform.SetParent(lever, false);
            stand.transform.localPosition = new Vector3(0f, 0f, 0.85f);
            stand.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            return stand.transform;
        }

        /// <summary>
        /// A trigger sphere with a 0.7 m radius, 1.1 m above the lever base, carries the scan
        /// properties configured by ScanNodePolicy.
        /// </summary>
        private static void BuildLeverScanNode(Transform lever)
        {
            GameObject scan = new GameObject("PestTrapLeverScanNode");
            scan.transform.SetParent(lever, false);
            scan.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            SphereCollider collider = scan.AddComponent<SphereCollider>();
            collider.radius = 0.7f;
            collider.isTrigger = true;

            ScanNodeProperties properties = scan.AddComponent<ScanNodeProperties>();
            ScanNodePolicy.Apply(
                properties, ScanNodeRole.VisibleProp, minRange: 0,
                headerText: "TRAP RELEASE",
                subText: "pest control corral",
                nodeType: -1);
        }

        /// <summary>
        /// The cube's own collider is destroyed, at the end of the frame, so primitive visuals
        /// collide only through colliders added to them elsewhere. Material is shared per color
        /// through GetMaterial, and boxes receive shadows but cast none.
        /// </summary>
        private static Transform CreateBox(
            Transform parent,
            string boxName,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 scale,
            Color color)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = boxName;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = localPosition;
            box.transform.localRotation = localRotation;
            box.transform.localScale = scale;
            box.layer = 0;

            Collider collider = box.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            Renderer renderer = box.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = GetMaterial(color);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = true;
            }

            return box.transform;
        }

        /// <summary>
        /// One material per distinct color, cached for the process; a cached material that has been
        /// destroyed compares equal to null and is rebuilt. The shader is the first one found, from
        /// HDRP through URP and Standard to unlit color. Properties are set only where that shader
        /// has them, so one setup serves all of these shaders. With no shader found, null is
        /// returned and nothing is cached. Queue 2000 is Unity's opaque geometry queue.
        /// </summary>
        private static Material GetMaterial(Color color)
        {
            if (MaterialCache.TryGetValue(color, out Material cached) && cached != null)
            {
                return cached;
            }

            Shader shader = Shader.Find("HDRP/Lit")
                            ?? Shader.Find("High Definition Render Pipeline/Lit")
                            ?? Shader.Find("Universal Render Pipeline/Lit")
                            ?? Shader.Find("Standard")
                            ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return null;
            }

            var material = new Material(shader) { name = "PestControlTrapPlaceholder" };
            material.SetOverrideTag("RenderType", "Opaque");
            if (material.HasProperty("_SurfaceType"))
            {
                material.SetFloat("_SurfaceType", 0f); // Opaque (URP / HDRP).
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 1f);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color); // URP / HDRP.
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color); // Built-in Standard.
            }

            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", color);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.18f);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.22f);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.22f);
            }

            material.renderQueue = 2000;
            MaterialCache[color] = material;
            return material;
        }

        private static readonly Color PlatformColor = new Color(0.26f, 0.25f, 0.23f, 1f);
        private static readonly Color PostColor = new Color(0.40f, 0.38f, 0.35f, 1f);
        private static readonly Color FrameColor = new Color(0.45f, 0.33f, 0.22f, 1f);
        private static readonly Color BarColor = new Color(0.48f, 0.46f, 0.43f, 1f);
        private static readonly Color LeverColor = new Color(0.55f, 0.30f, 0.16f, 1f);
        private static readonly Color RopeColor = new Color(0.62f, 0.55f, 0.38f, 1f);
        private static readonly Dictionary<Color, Material> MaterialCache = new Dictionary<Color, Material>();

        /// <summary>
        /// Uses the same approach as GetMaterial, with unlit shaders first and one cached material
        /// for every rope.
        /// </summary>
        private static Material GetRopeMaterial()
        {
            if (_ropeMaterial != null)
            {
                return _ropeMaterial;
            }

            Shader shader = Shader.Find("HDRP/Unlit")
                            ?? Shader.Find("Universal Render Pipeline/Unlit")
                            ?? Shader.Find("Unlit/Color")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("Standard");
            if (shader == null)
            {
                return null;
            }

            _ropeMaterial = new Material(shader) { name = "PestControlTrapRope" };
            if (_ropeMaterial.HasProperty("_BaseColor"))
            {
                _ropeMaterial.SetColor("_BaseColor", RopeColor);
            }

            if (_ropeMaterial.HasProperty("_UnlitColor"))
            {
                _ropeMaterial.SetColor("_UnlitColor", RopeColor);
            }

            if (_ropeMaterial.HasProperty("_Color"))
            {
                _ropeMaterial.SetColor("_Color", RopeColor);
            }

            _ropeMaterial.renderQueue = 2000;
            return _ropeMaterial;
        }

        /// <summary>
        /// Unity throws a UnityException when a tag that is not defined is assigned. Catching it
        /// lets the lever keep building with its default tag, and LogGate.Once, keyed by the tag,
        /// gates the warning.
        /// </summary>
        private static void SetTagSafe(GameObject obj, string tag)
        {
            try
            {
                obj.tag = tag;
            }
            catch (UnityException exception)
            {
                if (!LogGate.Once("Contracted.PestControl.leverTag." + tag, LogScope.Instance))
                {
                    return;
                }

                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.PestControl] Tag '{tag}' is not defined, so the trap lever keeps its default tag and may not take interaction: {exception.Message}; check that the tag exists in the game's tag manager.");
            }
        }

        /// <summary>
        /// 192 is only the starting capacity; the list grows if a build queues more parts.
        /// </summary>
        private static void BeginDeferredArtParts()
        {
            _deferredParts = new List<DeferredArtPart>(192);
        }

        /// <summary>
        /// Queued parts are never instantiated; the caller destroys their hosts along with the
        /// visuals.
        /// </summary>
        private static void CancelDeferredArtParts()
        {
            _deferredParts = null;
        }

        /// <summary>
        /// Hands the list to the caller and clears the static field in one step, so the queue has a
        /// single owner: the drain coroutine.
        /// </summary>
        private static List<DeferredArtPart> TakeDeferredArtParts()
        {
            List<DeferredArtPart> parts = _deferredParts;
            _deferredParts = null;
            return parts;
        }

        /// <summary>
        /// Waits one frame, then instantiates queued meshes in slices. Each frame runs at least one
        /// part and keeps going while it is under 3 ms, so parts costing 0.8 ms each run four per
        /// frame (checks at 0.8, 1.6 and 2.4 ms pass; 3.2 stops). After the last slice it strips
        /// every collider not in keptColliders from the visuals and the lights, marks the preview
        /// complete, and logs the frame count and total CPU time.
        /// </summary>
        private static IEnumerator DrainDeferredArtParts(
            List<DeferredArtPart> queue,
            PestControlTrapPreview preview,
            GameObject authoredRoot,
            GameObject externalLights,
            HashSet<Collider> keptColliders)
        {
            yield return null;

            int index = 0;
            int frames = 0;
            double cpuMilliseconds = 0d;
            while (queue != null && index < queue.Count)
            {
                long sliceStart = Stopwatch.GetTimestamp();
                do
                {
                    InstantiateDeferredArtPart(queue[index]);
                    index++;
                }
                // The budget is checked only after each part, so a slice ends on the first part
                // that crosses 3 ms and not before it.
                while (index < queue.Count
                       && ElapsedDeferredMilliseconds(sliceStart)
                       < DeferredBuildMillisecondsPerFrame);

                cpuMilliseconds += ElapsedDeferredMilliseconds(sliceStart);
                frames++;
                yield return null;
            }

            StripArtKitColliders(authoredRoot, keptColliders);
            StripArtKitColliders(externalLights, keptColliders);
            preview?.CompleteDeferredAssembly();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] Authored trap art assembled across {frames} sliced frame(s): " +
                $"parts={queue?.Count ?? 0}, cpuMs={cpuMilliseconds:F2}.");
        }

        /// <summary>
        /// Entries whose host or template has been destroyed are skipped. The clone is reset to
        /// identity under its host, because the host already carries the template's rotation and
        /// scale. Instantiate copies the template's whole subtree, including any colliders, which
        /// the strip removes later.
        /// </summary>
        private static void InstantiateDeferredArtPart(DeferredArtPart part)
        {
            if (part.Host == null || part.Template == null)
            {
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(part.Template.gameObject);
            instance.name = part.PartName + "Mesh";
            instance.transform.SetParent(part.Host, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            ApplyAuthoredTiling(instance, part.Tiling);
        }

        /// <summary>
        /// Each collider is disabled before Destroy because Destroy only takes effect at the end of
        /// the frame. A null root does nothing, and a null kept set strips every collider under
        /// root.
        /// </summary>
        private static void StripArtKitColliders(
            GameObject root,
            HashSet<Collider> keptColliders)
        {
            if (root == null)
            {
                return;
            }

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider collider = colliders[index];
                if (collider == null
                    || keptColliders != null && keptColliders.Contains(collider))
                {
                    continue;
                }

                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: at 10,000,000 ticks per second, 30,000 ticks
        /// give 3 ms.
        /// </summary>
        private static double ElapsedDeferredMilliseconds(long started)
        {
            return (Stopwatch.GetTimestamp() - started) * 1000d
                   / Stopwatch.Frequency;
        }
    }
}
