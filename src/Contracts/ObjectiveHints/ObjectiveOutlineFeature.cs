/*
 * Tracks which renderers take part in the objective hint outline, and holds one custom-pass
 * frame-setting lease for that effect. ObjectiveHintCustomPassBit keeps its lease in a single
 * static field. Acquire gives up any earlier lease before asking for one on the new camera, and
 * Release disposes the lease and clears the field. ObjectiveOutline caches its renderer components
 * in Awake. It hands itself to ObjectiveOutlineEffect each time it is enabled and withdraws on
 * disable, so the effect's set follows the component's enabled state.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.ShipSystems.Rendering;

namespace TelviVia.Contracts.ObjectiveHints;

/// <summary>
/// Holds the HDRP custom-pass frame-setting lease for the objective hint effect on one camera.
/// </summary>
internal static class ObjectiveHintCustomPassBit
{
    private const string EffectName = "contracted-objective-hint";

    /// <summary>
    /// One lease is shared across every camera, so acquiring for a new camera replaces the old one.
    /// </summary>
    private static CameraRenderLease _lease;

    internal static void Acquire(Camera camera)
    {
        // Releasing first means a camera switch never leaves the previous camera's lease alive,
        // and a null camera ends with no lease at all.
        Release();
        if (camera != null)
        {
            CameraRenderProfile.TryAcquireFrameSetting(
                camera, FrameSettingsField.CustomPass, true, EffectName, out _lease);
        }
    }

    internal static void Release()
    {
        // Release may be called with no lease held or repeatedly; clearing the field stops a
        // second call from disposing the same lease again.
        _lease?.Dispose();
        _lease = null;
    }
}

/// <summary>
/// Marks a renderer for the objective outline effect; it is registered with the effect while enabled.
/// </summary>
[RequireComponent(typeof(Renderer))]
internal sealed class ObjectiveOutline : MonoBehaviour
{
    /// <summary>
    /// Returned in place of null so callers can iterate the materials without a null check.
    /// </summary>
    private static readonly Material[] NoMaterials = new Material[0];

    private Material[] _sharedMaterials;

    internal int color;
    internal bool eraseRenderer;
    internal Renderer Renderer { get; private set; }
    internal SpriteRenderer SpriteRenderer { get; private set; }
    internal SkinnedMeshRenderer SkinnedMeshRenderer { get; private set; }
    internal MeshFilter MeshFilter { get; private set; }

    internal Material[] SharedMaterials
    {
        get
        {
            // The materials are read on first access and then cached, so later changes to the
            // renderer's materials are not seen. With no renderer the empty array is returned and
            // the read is retried on the next access.
            if (_sharedMaterials == null && Renderer != null)
            {
                _sharedMaterials = Renderer.sharedMaterials;
            }
            return _sharedMaterials ?? NoMaterials;
        }
    }

    private void Awake()
    {
        // The specialised lookups stay null when the object lacks that renderer or filter type.
        Renderer = GetComponent<Renderer>();
        SkinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
        SpriteRenderer = GetComponent<SpriteRenderer>();
        MeshFilter = GetComponent<MeshFilter>();
    }

    private void OnEnable()
    {
        ObjectiveOutlineEffect.RegisterOutline(this);
    }

    private void OnDisable()
    {
        ObjectiveOutlineEffect.UnregisterOutline(this);
    }
}
