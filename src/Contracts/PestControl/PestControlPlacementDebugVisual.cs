/*
 * Draws a trap placement as unlit, colliderless cubes under one static root. Each sampled cell is
 * drawn as a tile coloured by its rejection reason, and a placement with a result also gets a
 * footprint frame, a centre post and four corner cage bands. Build clears the previous root first,
 * so only one hierarchy exists at a time. CreateBox parents to _root, so it only works after Build
 * has created it. Materials are cached by colour across builds and are not destroyed by Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Contracts.PestControl;

internal static class PestControlPlacementDebugVisual
{
    private const string RootName = "ZENRIRIX_PestControlPlacementDebug";

    private static GameObject _root;
    /// <summary>
    /// Keyed by exact colour value, so equal colours share one material. It survives Clear, and
    /// entries are rebuilt only if a cached material has been destroyed.
    /// </summary>
    private static readonly Dictionary<Color, Material> MaterialCache = new();

    /// <summary>
    /// Destroy is deferred to the end of the frame. Nulling the field immediately lets the next
    /// Build create a fresh root.
    /// </summary>
    internal static void Clear()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }

        _root = null;
    }

    internal static void Build(PestControlTrapPlacement placement)
    {
        Clear();
        if (placement == null)
        {
            return;
        }

        _root = new GameObject(RootName);
        IReadOnlyList<PestControlCellSample> cells = placement.Cells;
        if (cells != null)
        {
            for (int index = 0; index < cells.Count; index++)
            {
                PestControlCellSample cell = cells[index];
                // Cells rejected as outside the tile are not drawn at all.
                if (cell.Rejection == PestControlCellRejection.OutsideTile)
                {
                    continue;
                }

                // Chosen-square cells are recolored cyan.
                Color color = cell.InChosenSquare
                    ? new Color(0.15f, 1f, 0.95f, 0.75f)
                    : ColorFor(cell.Rejection);
                // Thin tile raised 0.03 above the cell centre so it draws above the floor, turned
                // to the placement yaw.
                CreateBox("Cell", cell.Center + Vector3.up * 0.03f,
                    Quaternion.Euler(0f, placement.Yaw, 0f), new Vector3(0.44f, 0.02f, 0.44f), color);
            }
        }

        // Without a result only the cell tiles are shown.
        if (!placement.HasResult)
        {
            return;
        }

        BuildSquareFrame(placement);

        PestControlTrapAssembler.DeriveCageMetrics(
            placement.CeilingClearanceMeters, out float cageHeight, out float restBottom, out float postHeight);
        // The cube is centred at half the post height, so its base sits on the placement centre.
        CreateBox("CenterMarker", placement.Center + Vector3.up * (postHeight * 0.5f),
            Quaternion.Euler(0f, placement.Yaw, 0f), new Vector3(0.12f, postHeight, 0.12f),
            new Color(1f, 0.92f, 0.20f, 0.90f));
        BuildCageOutline(placement, cageHeight, restBottom, postHeight);
    }

    private static void BuildCageOutline(PestControlTrapPlacement placement, float cageHeight,
        float restBottom, float postHeight)
    {
        Quaternion rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
        Vector3 right = rotation * Vector3.right;
        Vector3 forward = rotation * Vector3.forward;
        float half = placement.FootprintMeters * 0.5f;
        Color post = new Color(0.90f, 0.90f, 0.95f, 0.50f);
        Color cage = new Color(0.15f, 1f, 0.95f, 0.55f);
        // Bit 0 of corner picks the x sign and bit 1 picks the z sign. Corners 0–3 are (+,+),
        // (−,+), (+,−) and (−,−).
        for (int corner = 0; corner < 4; corner++)
        {
            float x = (corner & 1) == 0 ? half : -half;
            float z = (corner & 2) == 0 ? half : -half;
            Vector3 position = placement.Center + right * x + forward * z;
            CreateBox("OutlinePost" + corner, position + Vector3.up * (postHeight * 0.5f), rotation,
                new Vector3(0.08f, postHeight, 0.08f), post);
            // The cage band spans from restBottom up to restBottom + cageHeight above each corner.
            CreateBox("OutlineCage" + corner, position + Vector3.up * (restBottom + cageHeight * 0.5f),
                rotation, new Vector3(0.14f, cageHeight, 0.14f), cage);
        }
    }

    private static void BuildSquareFrame(PestControlTrapPlacement placement)
    {
        Quaternion rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
        Vector3 right = rotation * Vector3.right;
        Vector3 forward = rotation * Vector3.forward;
        float half = placement.FootprintMeters * 0.5f;
        // Blue means the footprint meets the minimum. Orange marks a best-effort footprint below
        // it.
        Color color = placement.MeetsMinimumFootprint
            ? new Color(0.2f, 0.55f, 1f, 0.85f)
            : new Color(1f, 0.45f, 0.05f, 0.85f);
        // The frame bars are 0.30 tall and centred 0.15 up, so their bottoms sit at centre height.
        Vector3 base0 = placement.Center + Vector3.up * 0.15f;

        // Scale is applied in the rotated frame. The north and south bars run along the yawed
        // right axis and the east and west bars along forward.
        CreateBox("FrameNorth", base0 + forward * half, rotation,
            new Vector3(placement.FootprintMeters, 0.30f, 0.1f), color);
        CreateBox("FrameSouth", base0 - forward * half, rotation,
            new Vector3(placement.FootprintMeters, 0.30f, 0.1f), color);
        CreateBox("FrameEast", base0 + right * half, rotation,
            new Vector3(0.1f, 0.30f, placement.FootprintMeters), color);
        CreateBox("FrameWest", base0 - right * half, rotation,
            new Vector3(0.1f, 0.30f, placement.FootprintMeters), color);
    }

    private static Color ColorFor(PestControlCellRejection rejection)
    {
        switch (rejection)
        {
            case PestControlCellRejection.Clear:
                return new Color(0.15f, 0.9f, 0.2f, 0.45f);
            case PestControlCellRejection.NoFloor:
                return new Color(0.35f, 0.35f, 0.35f, 0.45f);
            case PestControlCellRejection.FloorPlane:
                return new Color(0.9f, 0.55f, 0.1f, 0.45f);
            case PestControlCellRejection.Ceiling:
                return new Color(0.75f, 0.15f, 0.85f, 0.45f);
            case PestControlCellRejection.Clutter:
                return new Color(0.9f, 0.12f, 0.12f, 0.45f);
            case PestControlCellRejection.NavMesh:
                return new Color(0.15f, 0.35f, 0.95f, 0.45f);
            case PestControlCellRejection.Reserved:
                return new Color(1f, 1f, 1f, 0.55f);
            default:
                return new Color(1f, 1f, 1f, 0.35f);
        }
    }

    /// <summary>
    /// Legend text matching the colours used in Build and ColorFor.
    /// </summary>
    internal static string ColorKey
    {
        get
        {
            return "colour key: green=clear, cyan=chosen square, grey=no-floor, orange=off floor plane, "
                + "purple=low ceiling, red=clutter, blue=off navmesh, white=existing reservation; "
                + "blue frame=chosen footprint (orange frame=best-effort), yellow post=trap centre at "
                + "derived post height, white corner posts=derived post height, cyan corner bands="
                + "suspended cage span";
        }
    }

    /// <summary>
    /// Setting the world position after SetParent(..., false) places the box in world space despite
    /// the parent. Destroying the collider keeps the marker from blocking anything, although
    /// removal takes effect at the end of the frame.
    /// </summary>
    private static void CreateBox(string boxName, Vector3 position, Quaternion rotation, Vector3 scale,
        Color color)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = boxName;
        box.transform.SetParent(_root.transform, false);
        box.transform.position = position;
        box.transform.rotation = rotation;
        box.transform.localScale = scale;
        box.layer = 0;
        Collider collider = box.GetComponent<Collider>();
        if (collider != null)
        {
            Object.Destroy(collider);
        }

        Renderer renderer = box.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = GetMaterial(color);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    /// <summary>
    /// A cached entry that has been destroyed compares equal to null and is rebuilt. Shaders are
    /// tried in order until one is found. If none is found, null is returned and the renderer is
    /// left without a material.
    /// </summary>
    private static Material GetMaterial(Color color)
    {
        if (MaterialCache.TryGetValue(color, out Material cached) && cached != null)
        {
            return cached;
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

        Material material = new Material(shader) { name = "PestControlDebugCell" };
        // Each property is set only when the found shader has it. Together they request a
        // transparent, non-depth-writing surface without alpha cutoff.
        if (material.HasProperty("_SurfaceType"))
        {
            material.SetFloat("_SurfaceType", 1f);
        }

        if (material.HasProperty("_BlendMode"))
        {
            material.SetFloat("_BlendMode", 0f);
        }

        if (material.HasProperty("_ZWrite"))
        {
            material.SetFloat("_ZWrite", 0f);
        }

        if (material.HasProperty("_AlphaCutoffEnable"))
        {
            material.SetFloat("_AlphaCutoffEnable", 0f);
        }

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_UnlitColor"))
        {
            material.SetColor("_UnlitColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }

        if (material.HasProperty("_EmissiveColor"))
        {
            // Emission is boosted to 1.6× the colour so the boxes stay visible regardless of
            // lighting.
            material.SetColor("_EmissiveColor", color * 1.6f);
        }

        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", color * 1.6f);
        }

        material.EnableKeyword("_EMISSION");
        // Queue 3000 is Unity's Transparent queue, so the boxes render after opaque geometry.
        material.renderQueue = 3000;
        MaterialCache[color] = material;
        return material;
    }
}
