/*
 * Keeps the local pose of two direct children named "root" and "unamedmesh", and of the first
 * skinned renderer's root bone, at the values recorded when the guard arms. Arming is retried from
 * ConfigurePrefabVisual, Awake, OnEnable and LateUpdate until all three transforms are found, and
 * after that the recorded pose is kept. Each LateUpdate puts any drifted transform back, moving
 * the hip's position and scale only while PinHipTranslation is set. Every half second it checks
 * renderer bounds, and any renderer that is too large, NaN or infinite triggers another pin. Each
 * kind of log message is emitted at most once per component, except the arming warning.
 */
namespace TelviVia.Escalations.Bundy;

using UnityEngine;
using TelviVia.Bootstrap;

// Keeps the imported AccuRig basis pinned to its mesh-side bind pose. Exploded
// renderer bounds are probed periodically as well.
internal sealed class BundyAccuRigSkinGuard : MonoBehaviour
{
    /// <summary>
    /// When false, the hip bone is left to animation and only the basis and mesh roots are
    /// restored.
    /// </summary>
    internal bool PinHipTranslation { get; set; } = true;

    private const string BasisRootName = "root";
    private const string MeshRootName = "unamedmesh";
    /// <summary>
    /// Tolerance in local units, used for both position and scale; rotation uses its own
    /// 0.05-degree threshold in PinTransform.
    /// </summary>
    private const float TransformEpsilon = 0.0005f;
    /// <summary>
    /// A renderer whose largest world-bounds axis is above this value counts as exploded in
    /// ProbeRendererBounds.
    /// </summary>
    private const float BoundsWarnSize = 8f;

    private Transform _basisRoot;
    private Transform _meshRoot;
    private Transform _hipRoot;

    /// <summary>
    /// These recorded values are only meaningful once _captured is true.
    /// </summary>
    private Vector3 _basisLocalPosition;
    private Quaternion _basisLocalRotation;
    private Vector3 _basisLocalScale;

    private Vector3 _meshLocalPosition;
    private Quaternion _meshLocalRotation;
    private Vector3 _meshLocalScale;

    /// <summary>
    /// Hip rotation is deliberately not stored, so the animated hip rotation always survives
    /// pinning.
    /// </summary>
    private Vector3 _hipLocalPosition;
    private Vector3 _hipLocalScale;

    private SkinnedMeshRenderer[] _skinnedRenderers;

    /// <summary>
    /// Once true, CaptureBindPose returns at once, so the first successful capture is the pose that
    /// stays pinned.
    /// </summary>
    private bool _captured;
    private bool _loggedReady;
    private bool _loggedCorrection;
    private bool _loggedHipCorrection;
    private bool _loggedBoundsWarning;
    /// <summary>
    /// Starts at zero, so the first LateUpdate after arming probes bounds straight away.
    /// </summary>
    private float _nextBoundsProbeAt;

    /// <summary>
    /// Records the pose and sets up renderers without pinning; if this capture succeeds, the later
    /// captures in Awake and OnEnable do nothing and this pose is the one kept.
    /// </summary>
    internal void ConfigurePrefabVisual()
    {
        CaptureBindPose("prefab");
        PrepareRenderers();
    }

    private void Awake()
    {
        // Capture must come before pinning, because PinBasisTransforms does nothing until a
        // capture has succeeded.
        CaptureBindPose("awake");
        PrepareRenderers();
        PinBasisTransforms("awake");
    }

    private void OnEnable()
    {
        CaptureBindPose("enable");
        PrepareRenderers();
        PinBasisTransforms("enable");
    }

    private void LateUpdate()
    {
        // Retries each frame in case the expected children appear after enable.
        if (!_captured) CaptureBindPose("late");
        PinBasisTransforms("late");

        if (Time.time >= _nextBoundsProbeAt)
        {
            // Schedules from the current time, so a probe at 10.0 s makes the next one due at 10.5
            // s whatever the frame rate.
            _nextBoundsProbeAt = Time.time + 0.5f;
            ProbeRendererBounds();
        }
    }

    // ------------------------------------------------------------------
    // internals
    // ------------------------------------------------------------------

    private void CaptureBindPose(string context)
    {
        if (_captured) return;

        // Only direct children with these exact names match; nested transforms with the same name
        // are not found.
        _basisRoot = FindDirectChild(transform, BasisRootName);
        _meshRoot = FindDirectChild(transform, MeshRootName);
        // The true argument includes renderers on inactive children.
        _skinnedRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        _hipRoot = ResolveHipRoot(_skinnedRenderers);

        // All three are required; on failure nothing is recorded, _captured stays false, and the
        // next call tries again.
        if (_basisRoot == null || _meshRoot == null || _hipRoot == null)
        {
            LogWarning(
                $"AccuRigSkinGuard could not arm on '{HierarchyPath(transform)}' during " +
                $"{context}: basisRoot={NameOrMissing(_basisRoot)}, meshRoot={NameOrMissing(_meshRoot)}, " +
                $"hipRoot={NameOrMissing(_hipRoot)}, skinned={_skinnedRenderers?.Length ?? 0}.");
            return;
        }

        _basisLocalPosition = _basisRoot.localPosition;
        _basisLocalRotation = _basisRoot.localRotation;
        _basisLocalScale = _basisRoot.localScale;
        _meshLocalPosition = _meshRoot.localPosition;
        _meshLocalRotation = _meshRoot.localRotation;
        _meshLocalScale = _meshRoot.localScale;
        _hipLocalPosition = _hipRoot.localPosition;
        _hipLocalScale = _hipRoot.localScale;

        _captured = true;
        if (!_loggedReady)
        {
            _loggedReady = true;
            LogInfo(
                $"AccuRigSkinGuard armed on '{HierarchyPath(transform)}': " +
                $"basis='{_basisRoot.name}' pos={Format(_basisLocalPosition)} rot={Format(_basisLocalRotation)} " +
                $"mesh='{_meshRoot.name}' pos={Format(_meshLocalPosition)} rot={Format(_meshLocalRotation)} " +
                $"hip='{_hipRoot.name}' pos={Format(_hipLocalPosition)} skinned={_skinnedRenderers.Length}.");
        }
    }

    /// <summary>
    /// Forces every found renderer on and visible, and turns off skinning updates while off-screen.
    /// </summary>
    private void PrepareRenderers()
    {
        // Searches again if capture never ran or found no renderers.
        if (_skinnedRenderers == null || _skinnedRenderers.Length == 0)
            _skinnedRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);

        for (int i = 0; i < _skinnedRenderers.Length; i++)
        {
            SkinnedMeshRenderer renderer = _skinnedRenderers[i];
            if (renderer == null) continue;
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
            renderer.updateWhenOffscreen = false;
            renderer.allowOcclusionWhenDynamic = true;
        }
    }

    private void PinBasisTransforms(string context)
    {
        bool corrected = false;

        // Only root+mesh are pinned. Slamming animated local bone rotations toward
        // bind pose starves the chainsaw/roll controllers and leaves the body rigid.
        if (!_captured || _basisRoot == null || _meshRoot == null) return;

        // The non-short-circuit |= makes sure the mesh root is still pinned when the basis root
        // was already corrected.
        corrected |= PinTransform(_basisRoot, _basisLocalPosition, _basisLocalRotation, _basisLocalScale);
        corrected |= PinTransform(_meshRoot, _meshLocalPosition, _meshLocalRotation, _meshLocalScale);

        if (corrected && !_loggedCorrection)
        {
            _loggedCorrection = true;
            LogWarning(
                $"AccuRigSkinGuard corrected animated FBX basis on '{HierarchyPath(transform)}' during " +
                $"{context}. This prevents source-pack root curves from pulling the skinned mesh " +
                $"away from its bind pose.");
        }

        // The hip is pinned whether or not the basis needed correcting.
        if (PinHipTranslation)
            PinHipTransform(context);
    }

    private static bool PinTransform(Transform target, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        // Example: a position 0.001 off exceeds the 0.0005 tolerance, so position, rotation and
        // scale are all rewritten together.
        bool changed =
            Vector3.Distance(target.localPosition, position) > TransformEpsilon ||
            Quaternion.Angle(target.localRotation, rotation) > 0.05f ||
            Vector3.Distance(target.localScale, scale) > TransformEpsilon;

        if (!changed) return false;

        target.localPosition = position;
        target.localRotation = rotation;
        target.localScale = scale;
        return true;
    }

    private void ProbeRendererBounds()
    {
        if (_skinnedRenderers == null) return;

        for (int i = 0; i < _skinnedRenderers.Length; i++)
        {
            SkinnedMeshRenderer renderer = _skinnedRenderers[i];
            if (renderer == null) continue;
            Vector3 size = renderer.bounds.size;
            float maxSize = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Bounds are world-space; a size of (0.5, 1.8, 12) gives a largest axis of 12, which
            // is above 8 and so triggers a repin, and NaN or infinity does the same.
            if (!float.IsNaN(maxSize) && !float.IsInfinity(maxSize) && maxSize <= BoundsWarnSize) continue;

            // The repin runs for each offending renderer, but only the first one is reported in
            // the log.
            PinBasisTransforms("bounds-probe");
            if (_loggedBoundsWarning) continue;
            _loggedBoundsWarning = true;
            LogWarning(
                $"AccuRigSkinGuard saw exploded renderer bounds on '{HierarchyPath(renderer.transform)}': " +
                $"size={Format(size)}, rootBone={NameOrMissing(renderer.rootBone)}, mesh={NameOrMissing(renderer.sharedMesh)}. " +
                $"The guard pinned the AccuRig basis again.");
        }
    }

    private void PinHipTransform(string context)
    {
        if (_hipRoot == null) return;

        // Only position and scale are compared and restored, so animated hip rotation is never
        // touched here.
        bool changed =
            Vector3.Distance(_hipRoot.localPosition, _hipLocalPosition) > TransformEpsilon ||
            Vector3.Distance(_hipRoot.localScale, _hipLocalScale) > TransformEpsilon;
        if (!changed) return;

        // The animated value is saved before it is overwritten so that the log can show both
        // values.
        Vector3 animatedLocal = _hipRoot.localPosition;
        _hipRoot.localPosition = _hipLocalPosition;
        _hipRoot.localScale = _hipLocalScale;

        if (!_loggedHipCorrection)
        {
            _loggedHipCorrection = true;
            LogWarning(
                $"AccuRigSkinGuard pinned AccuRig hip translation on '{HierarchyPath(transform)}' during " +
                $"{context}: animatedLocal={Format(animatedLocal)}, bindLocal={Format(_hipLocalPosition)}. " +
                $"This keeps the chainsaw controller's rotations but removes the bad 100x humanoid body translation.");
        }
    }

    /// <summary>
    /// The first non-null renderer with a root bone wins, in the order GetComponentsInChildren
    /// returned them.
    /// </summary>
    private static Transform ResolveHipRoot(SkinnedMeshRenderer[] renderers)
    {
        if (renderers == null) return null;
        for (int i = 0; i < renderers.Length; i++)
        {
            SkinnedMeshRenderer renderer = renderers[i];
            if (renderer != null && renderer.rootBone != null) return renderer.rootBone;
        }
        return null;
    }

    private static Transform FindDirectChild(Transform parent, string name)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child != null && child.name == name) return child;
        }
        return null;
    }

    private static string NameOrMissing(Object obj) => obj != null ? obj.name : "<missing>";

    private static string Format(Vector3 value) => $"({value.x:F3}, {value.y:F3}, {value.z:F3})";

    private static string Format(Quaternion value) => $"({value.x:F3}, {value.y:F3}, {value.z:F3}, {value.w:F3})";

    /// <summary>
    /// Builds the path by adding each ancestor in front, so C under B under A becomes "A/B/C".
    /// </summary>
    private static string HierarchyPath(Transform target)
    {
        if (target == null) return "<null>";
        string path = target.name;
        for (Transform parent = target.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Info messages appear only with debug logs enabled and are dropped when the plugin log is
    /// null, while warnings fall back to Unity's console.
    /// </summary>
    private static void LogInfo(string message)
    {
        if (!BundyPlugin.DebugLogsEnabled) return;
        if (BundyPlugin.Log != null) BundyPlugin.Log.LogInfo("[Bundy] " + message);
    }

    private static void LogWarning(string message)
    {
        if (BundyPlugin.Log != null) BundyPlugin.Log.LogWarning("[Bundy] " + message);
        else Debug.LogWarning("[Bundy] " + message);
    }
}
