/*
 * Builds and animates a dynamic tube mesh drawn as a braided cable hanging between two points.
 * Initialize creates the mesh, a procedurally woven texture and material, and fixed triangle
 * indices for a grid of rings by sides. Pose, meant to be called each frame with the endpoints and
 * a time, rewrites vertex positions, normals and UVs in place, swaying the middle more when
 * unloaded. Pose initializes lazily if needed, and OnDestroy releases the mesh, material and
 * texture this component created.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteRopeVisual : MonoBehaviour
{
    private const int Rings = 40;
    private const int Sides = 8;
    /// <summary>
    /// Buffers are reused by every Pose; vertex index is ring*Sides+side, so 40 rings by 8 sides
    /// gives 320 vertices.
    /// </summary>
    private readonly Vector3[] _vertices = new Vector3[Rings * Sides];
    private readonly Vector3[] _normals = new Vector3[Rings * Sides];
    private readonly Vector2[] _uv = new Vector2[Rings * Sides];
    private Mesh _mesh;
    private Material _material;
    private Texture2D _texture;

    internal float Radius { get; private set; }

    internal void Initialize(float radius = 0.034f)
    {
        Radius = radius;
        _mesh = new Mesh { name = "Blacksite braided cable" };
        _mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = gameObject.AddComponent<MeshRenderer>();
        // When neither shader is found, no material is assigned, but the mesh is still built.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        if (shader != null)
        {
            _material = new Material(shader) { name = "Blacksite cable braid" };
            _texture = new Texture2D(32, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Brightness follows a diagonal sine with an 8-pixel period, squared to darken
                    // the gaps; for x=2, y=0 the sine is 1, so weave is 1 and the pixel takes the
                    // light colour.
                    float weave = Mathf.Pow(0.5f + 0.5f * Mathf.Sin((x + y * 0.7f) * Mathf.PI / 4f), 2f);
                    _texture.SetPixel(x, y, Color.Lerp(new Color(0.075f, 0.065f, 0.045f), new Color(0.4f, 0.35f, 0.23f), weave));
                }
            }
            _texture.Apply();
            if (_material.HasProperty("_BaseColorMap")) _material.SetTexture("_BaseColorMap", _texture);
            if (_material.HasProperty("_MainTex")) _material.SetTexture("_MainTex", _texture);
            if (_material.HasProperty("_Smoothness")) _material.SetFloat("_Smoothness", .28f);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", .15f);
            renderer.sharedMaterial = _material;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        // Each side of each ring pair is a quad of two triangles; the modulo wraps the last side
        // back to side 0, giving 39*8*6 = 1872 indices.
        var triangles = new int[(Rings - 1) * Sides * 6];
        int index = 0;
        for (int ring = 0; ring < Rings - 1; ring++)
        for (int side = 0; side < Sides; side++)
        {
            int a = ring * Sides + side;
            int b = ring * Sides + (side + 1) % Sides;
            int bb = b + Sides;
            int c = a + Sides;
            triangles[index++] = a; triangles[index++] = b; triangles[index++] = c;
            triangles[index++] = b; triangles[index++] = bb; triangles[index++] = c;
        }
        // Vertices are assigned before triangles because Unity checks the indices against the
        // current vertex count.
        _mesh.vertices = _vertices;
        _mesh.triangles = triangles;
    }

    internal void Pose(Vector3 top, Vector3 bottom, float time, float extension, bool loaded)
    {
        if (_mesh == null) Initialize();
        // Extension 0..1 shortens the cable toward the top; 0.5 ends it halfway to the given
        // bottom.
        bottom = Vector3.Lerp(top, bottom, Mathf.Clamp01(extension));
        Vector3 axis = (bottom - top).normalized;
        Vector3 x = Vector3.Cross(axis, Vector3.forward).normalized;
        // Fallback for an axis parallel to forward, where the cross product collapses to zero.
        if (x.sqrMagnitude < 0.1f) x = Vector3.right;
        Vector3 y = Vector3.Cross(axis, x).normalized;
        float slack = loaded ? .012f : .075f;
        for (int ring = 0; ring < Rings; ring++)
        {
            float t = ring / (float)(Rings - 1);
            // Sway is zero at both ends and full slack at t=0.5, so the endpoints stay pinned.
            float sway = Mathf.Sin(t * Mathf.PI) * slack;
            Vector3 center = Vector3.Lerp(top, bottom, t) +
                             x * (Mathf.Sin(time * 1.6f + t * 3f) * sway) +
                             y * (Mathf.Cos(time * 1.1f + t * 2f) * sway * .5f);
            for (int side = 0; side < Sides; side++)
            {
                float angle = side * Mathf.PI * 2f / Sides;
                int i = ring * Sides + side;
                Vector3 normal = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                _vertices[i] = center + normal * Radius;
                _normals[i] = normal;
                // V grows with cable length times 4, so the weave repeats about four times per
                // unit instead of stretching.
                _uv[i] = new Vector2(side / (float)(Sides - 1), t * Vector3.Distance(top, bottom) * 4f);
            }
        }
        _mesh.vertices = _vertices;
        _mesh.normals = _normals;
        _mesh.uv = _uv;
        _mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (_mesh != null) Destroy(_mesh);
        if (_material != null) Destroy(_material);
        if (_texture != null) Destroy(_texture);
    }
}
