/*
 * Debug entry points for authored placements. They report status, export a local profile, save or
 * delete placements and camera views, look up saved poses and build preview objects. Ship-scoped
 * kinds are routed to ShipScopedPlacementHooks, and every other kind goes to
 * AuthoredInteriorPlacementStore. Object ids left blank default to "camera1" for CCTV camera kinds
 * and to the kind name otherwise. Previews are built as visible objects and then stripped of
 * colliders, rigidbodies and network components, leaving a movable visual.
 */
using System;
using UnityEngine;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    public static class AuthoredInteriorPlacementDebugApi
    {
        /// <summary>
        /// Id used for CCTV camera placements and camera views when none is given.
        /// </summary>
        private const string DefaultCameraId = "camera1";

        public static string GetStatus()
        {
            return AuthoredInteriorPlacementStore.BuildStatus();
        }

        public static string ExportLocalProfile()
        {
            return ExportLocalProfileForFlow(null);
        }

        /// <summary>
        /// On success the caller gets the output path. On failure it gets "export failed: "
        /// followed by the path the store reported.
        /// </summary>
        public static string ExportLocalProfileForFlow(string flowName)
        {
            if (!AuthoredInteriorPlacementStore.ExportLocalProfile(
                flowName,
                out var exportedPath,
                out var count,
                out var outputPath)) {
                return "export failed: " + outputPath;
            }

            return outputPath;
        }

        /// <summary>
        /// The ship-scoped check runs on the raw kind, and only the hooks receive the normalized
        /// kind. The store is given the raw kind as passed in. The result is either the output path
        /// or a "save failed: " message.
        /// </summary>
        public static string SavePlacement(
            string objectKind,
            string objectId,
            Transform transform,
            string metadataJson)
        {
            if (AuthoredInteriorPlacementKinds.IsShipScoped(objectKind)) {
                return ShipScopedPlacementHooks.Save(
                    AuthoredInteriorPlacementKinds.Normalize(objectKind),
                    objectId,
                    transform,
                    metadataJson);
            }

            if (!AuthoredInteriorPlacementStore.RecordPlacement(
                transform,
                objectKind,
                objectId,
                metadataJson,
                out var outputPath)) {
                return "save failed: " + outputPath;
            }
            return outputPath;
        }

        public static string SaveCameraView(string objectId, Vector3 position, Quaternion rotation)
        {
            // Example: null or "  " becomes "camera1", and " cam2 " becomes "cam2".
            var resolvedObjectId = string.IsNullOrWhiteSpace(objectId)
                ? DefaultCameraId
                : objectId.Trim();
            if (!AuthoredInteriorPlacementStore.RecordCameraView(
                resolvedObjectId,
                position,
                rotation,
                out var outputPath)) {
                return "save failed: " + outputPath;
            }

            return outputPath;
        }

        /// <summary>
        /// Outputs Vector3.zero and identity whenever nothing is found. For store kinds it returns
        /// the first pose of that kind whose resolved id matches, compared case-insensitively.
        /// </summary>
        public static bool TryGetSavedPlacement(
            string objectKind,
            string objectId,
            out Vector3 position,
            out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            var kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            if (AuthoredInteriorPlacementKinds.IsShipScoped(kind)) {
                return ShipScopedPlacementHooks.TryGetSavedPose(kind, objectId, out position, out rotation);
            }

            // Both sides go through the same default-id rule. Example: for kind "cctv-camera", a
            // null request and a record with a blank id both become "camera1" and match. A record
            // id of " Camera1 " trims to "Camera1" and also matches.
            var resolvedObjectId = ResolveDefaultObjectId(kind, objectId);
            if (!AuthoredInteriorPlacementStore.TryResolvePoses(kind, out var poses)) {
                return false;
            }

            for (var i = 0; i < poses.Count; i++) {
                var pose = poses[i];
                // A pose without a record is treated as having the kind name as its id.
                var recordObjectId = pose.Record != null
                    ? ResolveDefaultObjectId(kind, pose.Record.objectId)
                    : kind;
                if (!string.Equals(recordObjectId, resolvedObjectId, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                position = pose.WorldPosition;
                rotation = pose.WorldRotation;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Chooses a builder by normalized kind. "mainframe", "vault" and "cctv-note" go to the
        /// fixture hooks, and any unknown kind yields null.
        /// </summary>
        public static GameObject CreatePlacementPreview(string objectKind, string metadataJson)
        {
            var kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            switch (kind) {
                case "mainframe":
                case "vault":
                    return InteriorFixtureHooks.CreateFixturePreview(kind, metadataJson);
                case "blacksite-container":
                    return CreateBlacksiteContainerPreview(metadataJson);
                case "cctv-camera":
                    return CreateCctvCameraPreview();
                case "cctv-note":
                    return InteriorFixtureHooks.CreateFixturePreview(kind, metadataJson);
                case "pest-trap":
                    return CreatePestTrapPreview();
                case "waste-incinerator":
                    return CreateWasteIncineratorPreview();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the same routing as SavePlacement: the check is made on the raw kind, and only the
        /// hooks receive the normalized kind.
        /// </summary>
        public static string DeletePlacement(string objectKind, string objectId)
        {
            if (AuthoredInteriorPlacementKinds.IsShipScoped(objectKind)) {
                return ShipScopedPlacementHooks.Delete(
                    AuthoredInteriorPlacementKinds.Normalize(objectKind), objectId);
            }
            return AuthoredInteriorPlacementStore.DeletePlacement(objectKind, objectId);
        }

        private static string ResolveDefaultObjectId(string kind, string objectId)
        {
            if (!string.IsNullOrWhiteSpace(objectId)) {
                return objectId.Trim();
            }

            return AuthoredInteriorPlacementKinds.IsCctvCamera(kind)
                ? DefaultCameraId
                : kind;
        }

        /// <summary>
        /// Prefers a real container prefab looked up with an empty key, sized from the metadata's
        /// container size. If no prefab or instance is available, it falls back to a tinted cube
        /// proxy of the matching dimensions.
        /// </summary>
        private static GameObject CreateBlacksiteContainerPreview(string metadataJson)
        {
            var metadata = AuthoredInteriorPlacementMetadata.ReadContainer(metadataJson);
            if (BreachContainerController.TryGetContainerPrefab(string.Empty, out var prefab)
                && prefab != null) {
                var preview = UnityEngine.Object.Instantiate(prefab);
                if (preview != null) {
                    preview.name = "ZENRIRIXDebug_BlacksiteContainerPreview";
                    var controller = preview.GetComponent<BreachContainerController>();
                    controller?.ConfigureRuntime(metadata.containerSize);
                    StripPlacementPreview(preview);
                    preview.SetActive(true);
                    return preview;
                }
            }

            return CreateBlacksiteContainerProxy(metadata.containerSize);
        }

        private static GameObject CreateBlacksiteContainerProxy(string containerSize)
        {
            var proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = "ZENRIRIXDebug_BlacksiteContainerProxy";
            BreachContainerController.ResolveContainerDimensions(
                AuthoredInteriorPlacementMetadata.NormalizeContainerSize(containerSize),
                out var footprintX,
                out var sizeY,
                out var footprintZ);
            // The unit cube is scaled to the full footprint and height, with its pivot at the
            // center.
            proxy.transform.localScale = new Vector3(footprintX, sizeY, footprintZ);
            TintPrimitive(proxy, new Color(0.42f, 0.08f, 0.045f, 1f));
            StripPlacementPreview(proxy);
            return proxy;
        }

        private static GameObject CreateCctvCameraPreview()
        {
            var root = new GameObject("ZENRIRIXDebug_CctvCameraPreview");
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "CameraBody";
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, 0f, 0f);
            body.transform.localScale = new Vector3(0.32f, 0.22f, 0.22f);
            TintPrimitive(body, new Color(0.08f, 0.09f, 0.1f, 1f));

            var lens = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            lens.name = "CameraLens";
            lens.transform.SetParent(root.transform, false);
            lens.transform.localPosition = new Vector3(0f, 0f, 0.18f);
            lens.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            lens.transform.localScale = new Vector3(0.1f, 0.12f, 0.1f);
            TintPrimitive(lens, new Color(0.02f, 0.03f, 0.04f, 1f));

            var mount = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mount.name = "CameraBracket";
            mount.transform.SetParent(root.transform, false);
            mount.transform.localPosition = new Vector3(0f, 0.16f, -0.12f);
            mount.transform.localScale = new Vector3(0.12f, 0.18f, 0.08f);
            TintPrimitive(mount, new Color(0.34f, 0.36f, 0.34f, 1f));
            StripPlacementPreview(root);
            return root;
        }

        /// <summary>
        /// Builds a trap at the origin with a 3 unit footprint. It then destroys only the returned
        /// component, so its GameObject and children remain as the preview.
        /// </summary>
        private static GameObject CreatePestTrapPreview()
        {
            var footprintMeters = 3f;
            // Example: the lever sits at 3 × 0.5 + 2.75 = 4.25 units along +Z, with yaw 0.
            EditGhostLeverPose(footprintMeters, out var baitPosition, out var baitYaw);

            var rebuilt = PestControlTrapAssembler.Build(
                null,
                "ZENRIRIXDebug_PestTrapPreview",
                Vector3.zero,
                0f,
                footprintMeters,
                4.33f,
                false,
                baitPosition,
                baitYaw);
            if (rebuilt == null) {
                return null;
            }

            var root = rebuilt.gameObject;
            DestroyUnityObject(rebuilt);
            // The line points were produced in world space around the origin. Converting them lets
            // the lines follow the preview when it is moved.
            ConvertLineRenderersToLocalSpace(root);
            StripPlacementPreview(root);
            return root;
        }

        private static void EditGhostLeverPose(float footprintMeters, out Vector3 leverPosition, out float leverYaw)
        {
            leverPosition = new Vector3(0f, 0f, footprintMeters * 0.5f + 2.75f);
            leverYaw = 0f;
        }

        private static void ConvertLineRenderersToLocalSpace(GameObject root)
        {
            if (root == null) {
                return;
            }

            var lines = root.GetComponentsInChildren<LineRenderer>(true);
            for (var i = 0; i < lines.Length; i++) {
                var line = lines[i];
                if (line == null || !line.useWorldSpace) {
                    continue;
                }

                var xform = line.transform;
                var count = line.positionCount;
                for (var j = 0; j < count; j++) {
                    // Each point is mapped into the line's own local space before world space is
                    // turned off, so the line draws in the same place now and then moves with its
                    // transform.
                    line.SetPosition(j, xform.InverseTransformPoint(line.GetPosition(j)));
                }
                line.useWorldSpace = false;
            }
        }

        private static GameObject CreateWasteIncineratorPreview()
        {
            var preview = WasteDisposalIncineratorVisualAdapter.BuildPlacementPreview();
            if (preview == null) {
                return null;
            }

            StripPlacementPreview(preview);
            preview.SetActive(true);
            return preview;
        }

        /// <summary>
        /// Cube proxies for "mainframe" and "vault", sized from their footprints at zero yaw. Any
        /// other kind returns null.
        /// </summary>
        internal static GameObject CreateFixtureFallbackPreview(string objectKind, string metadataJson)
        {
            switch (AuthoredInteriorPlacementKinds.Normalize(objectKind)) {
                case "mainframe":
                    return CreateFixtureFallbackProxy(
                        "ZENRIRIXDebug_MainframeProxy",
                        FixtureFootprint.Mainframe(0f).Size,
                        new Color(0.10f, 0.16f, 0.22f, 1f));
                case "vault":
                    return CreateFixtureFallbackProxy(
                        "ZENRIRIXDebug_CompanyStashProxy",
                        FixtureFootprint.Vault(0f).Size,
                        new Color(0.24f, 0.20f, 0.08f, 1f));
                default:
                    return null;
            }
        }

        private static GameObject CreateFixtureFallbackProxy(string proxyName, Vector3 size, Color color)
        {
            var proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = proxyName;
            proxy.transform.localScale = size;

            var preview = new GameObject(proxyName + "Root");
            proxy.transform.SetParent(preview.transform, false);
            // Lifting the cube by half its height puts the root's pivot at the base of the box,
            // unlike the centered container proxy.
            proxy.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            TintPrimitive(proxy, color);
            StripPlacementPreview(preview);
            return preview;
        }

        /// <summary>
        /// Walks every component in the hierarchy, including inactive ones, from last to first. It
        /// removes colliders, rigidbodies, NetworkObjects, NetworkBehaviours and any type named
        /// like a network transform. Transforms and all other components, such as renderers, are
        /// left in place.
        /// </summary>
        private static void StripPlacementPreview(GameObject root)
        {
            if (root == null) {
                return;
            }

            var components = root.GetComponentsInChildren<Component>(true);
            for (var i = components.Length - 1; i >= 0; i--) {
                var component = components[i];
                if (component == null || component is Transform) {
                    continue;
                }

                if (component is Collider collider) {
                        // Disabling first makes the collider stop acting at once, because a
                        // play-mode Destroy only completes at the end of the frame.
                        collider.enabled = false;
                        DestroyUnityObject(collider);
                        continue;
                }

                if (component is Unity.Netcode.NetworkObject
                    || component is Unity.Netcode.NetworkBehaviour
                    || component is Rigidbody
                    || IsNetworkTransformComponent(component)) {
                    // Disables behaviours for the same reason before their deferred destruction.
                    if (component is Behaviour behaviour) {
                        behaviour.enabled = false;
                    }
                    DestroyUnityObject(component);
                }
            }
        }

        /// <summary>
        /// Matches when the type or any base type has "NetworkTransform" in its name, ignoring
        /// case, so subclasses are caught without referencing the type directly.
        /// </summary>
        private static bool IsNetworkTransformComponent(Component component)
        {
            var type = component?.GetType();
            while (type != null) {
                if (type.Name.IndexOf("NetworkTransform", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Creates a new material on each call, using the first shader found among HDRP/Unlit,
        /// Unlit/Color and Standard. The color is written to each common color property the chosen
        /// shader has.
        /// </summary>
        private static void TintPrimitive(GameObject go, Color color)
        {
            var renderer = go != null ? go.GetComponent<Renderer>() : null;
            if (renderer == null) {
                return;
            }

            var material = new Material(
                Shader.Find("HDRP/Unlit")
                ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("Standard"));
            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.color = color;
            if (material.HasProperty("_BaseColor")) {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_Color")) {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_UnlitColor")) {
                material.SetColor("_UnlitColor", color);
            }
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode. In edit mode DestroyImmediate is used so
        /// the removal happens at all.
        /// </summary>
        private static void DestroyUnityObject(UnityEngine.Object obj)
        {
            if (obj == null) {
                return;
            }

            if (Application.isPlaying) {
                UnityEngine.Object.Destroy(obj);
            } else {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }
    }
}
