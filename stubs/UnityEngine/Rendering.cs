// Stands in for the Unity engine (UnityEngine): renderers, materials, shaders, textures, sprites, meshes, cameras, lights and particles that keep the state set on them.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        // No shader is loaded in the stand-in, so a lookup finds nothing.
        public static Shader Find(string name) => null;

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Ids count up from 1 in the order names are first asked for, so a name keeps its id for
        /// the run, but the numbers need not match the ids Unity hands out.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = s_ids.Count + 1; s_ids[name] = id; }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> m_props = new Dictionary<int, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_tags = new Dictionary<string, string>();
        private int m_renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            // An unset queue reads as Geometry (2000) here, whereas Unity's -1 falls back to the
            // queue of the shader.
            get => m_renderQueue >= 0 ? m_renderQueue : (int)Rendering.RenderQueue.Geometry;
            set => m_renderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => new List<string>(m_keywords).ToArray();
            set
            {
                m_keywords.Clear();
                if (value != null) foreach (string k in value) m_keywords.Add(k);
            }
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var p in mat.m_props) m_props[p.Key] = p.Value;
            foreach (string k in mat.m_keywords) m_keywords.Add(k);
            foreach (var t in mat.m_tags) m_tags[t.Key] = t.Value;
            m_renderQueue = mat.m_renderQueue;
        }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_tags[tag] = val;
        /// <summary>
        /// Only tags set by SetOverrideTag are found and searchFallbacks is ignored, unlike Unity,
        /// which also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_tags.TryGetValue(tag, out string v) ? v : defaultValue;

        public bool HasProperty(string name) => m_props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);

        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => m_props[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.TryGetValue(nameID, out object v) ? v as Texture : null;

        // Tiling is kept as the engine's "_ST" vector of the texture property (scale in x and y).
        public Vector2 GetTextureScale(string name)
            => m_props.TryGetValue(Shader.PropertyToID(name + "_ST"), out object v) && v is Vector4 st ? new Vector2(st.x, st.y) : Vector2.one;
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        /// <summary>
        /// The texture format and mip chain flag are dropped; pixels are always kept as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        /// <summary>
        /// Pixels are stored as soon as they are set, so Apply has nothing to upload here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Nothing is rendered, so reading from the active render target gives cleared pixels.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && tx < width && ty >= 0 && ty < height) m_pixels[ty * width + tx] = default;
                }
        }

        // The stand-in reads the size of a PNG image from its header; its pixels are not decoded.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted here, so JPG bytes that Unity would load give false.
            if (data == null || data.Length < 24) return false;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < png.Length; i++) if (data[i] != png[i]) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            width = w;
            height = h;
            m_pixels = new Color32[w * h];
            return true;
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        /// <summary>
        /// Extrude and mesh type are ignored in this stub.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0u, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public sealed class Mesh : Object
    {
        private BoneWeight1[] m_boneWeights = new BoneWeight1[0];
        private byte[] m_bonesPerVertex = new byte[0];
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private Vector2[] m_uv2 = new Vector2[0];
        private Color32[] m_colors32 = new Color32[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };

        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights() => new Unity.Collections.NativeArray<BoneWeight1>(m_boneWeights, Unity.Collections.Allocator.None);
        public Unity.Collections.NativeArray<byte> GetBonesPerVertex() => new Unity.Collections.NativeArray<byte>(m_bonesPerVertex, Unity.Collections.Allocator.None);

        public Bounds bounds { get; set; }
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; Unity reports false for meshes not marked readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        /// <summary>
        /// This stub has no blend shapes: the count is 0, every name lookup gives -1 and
        /// GetBlendShapeName throws for any index, unlike a Unity mesh imported with blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_uv2.Clone(); set => m_uv2 = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])m_colors32.Clone(); set => m_colors32 = (Color32[])value.Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_submeshes) all.AddRange(sub);
                return all.ToArray();
            }
            // Setting triangles does not recompute bounds here, while Unity recalculates the
            // bounds on this assignment.
            set => m_submeshes = new List<int[]> { (int[])value.Clone() };
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_uv = new Vector2[0];
            m_uv2 = new Vector2[0];
            m_colors32 = new Color32[0];
            for (int i = 0; i < m_submeshes.Count; i++) m_submeshes[i] = new int[0];
        }

        public void MarkDynamic() { }

        public int GetBlendShapeIndex(string blendShapeName) => -1;
        public string GetBlendShapeName(int shapeIndex) => throw new ArgumentOutOfRangeException(nameof(shapeIndex));

        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_vertices);
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_tangents = inTangents.ToArray();
        public void SetColors(List<Color32> inColors) => m_colors32 = inColors.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 and 1 are ignored, though Unity keeps eight UV channels.
            if (channel == 0) m_uv = uvs.ToArray();
            else if (channel == 1) m_uv2 = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= m_submeshes.Count) subMeshCount = submesh + 1;
            m_submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] sub in m_submeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_vertices[sub[i + 1]] - m_vertices[sub[i]], m_vertices[sub[i + 2]] - m_vertices[sub[i]]);
                    n[sub[i]] += face; n[sub[i + 1]] += face; n[sub[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>
        /// Tangents here ignore UVs: each is a unit vector perpendicular to the vertex normal (or
        /// to up when normals are missing), crossed with up or, for near-vertical normals, with
        /// right, and w is fixed at 1; Unity derives tangents from the UV layout.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 normal = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 tangent = Vector3.Cross(normal, Math.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
            }
            m_tangents = t;
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_localBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public uint renderingLayerMask { get; set; } = 1u;
        public int sortingOrder { get; set; }

        // Nothing is drawn by the stand-in, so no renderer is ever seen by a camera.
        public bool isVisible => false;

        public Material material
        {
            // Unlike Unity, reading material makes no per-renderer copy, so it returns the same
            // object as sharedMaterial and edits reach every renderer sharing it.
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material sharedMaterial
        {
            get => material;
            set => material = value;
        }

        public Material[] materials
        {
            // The array is copied but the materials in it are the shared ones, whereas Unity's
            // materials getter instantiates copies.
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? new Material[0]).Clone();
        }

        public Material[] sharedMaterials
        {
            get => materials;
            set => materials = value;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_materials);
        }

        public void SetSharedMaterials(List<Material> materials) => m_materials = materials.ToArray();

        public bool HasPropertyBlock() => m_blocks.Count > 0;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block)) dest.CopyFrom(block);
        }

        public Bounds localBounds
        {
            get => m_localBounds ?? DefaultLocalBounds();
            set => m_localBounds = value;
        }

        internal virtual Bounds DefaultLocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        // The world box of the local bounds placed by the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Transform t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4,
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> m_blendWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => m_blendWeights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_blendWeights[index] = value;

        internal override Bounds DefaultLocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        /// <summary>
        /// mesh and sharedMesh are one field, so reading mesh returns the shared mesh, unlike
        /// Unity, which instantiates a copy on first read.
        /// </summary>
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        private float? m_aspect;

        public float aspect
        {
            get => m_aspect ?? (float)Screen.width / Screen.height;
            set => m_aspect = value;
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Does nothing here; no image reaches targetTexture.
        /// </summary>
        public void Render() { }

        /// <summary>
        /// Always a perspective projection: orthographic and orthographicSize are ignored here,
        /// unlike Unity.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            float x = local.x / (z * tanHalf * aspect);
            float y = local.y / (z * tanHalf);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            // Screen size is used even when targetTexture is set, whereas Unity uses the camera's
            // pixel rect.
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x * 2f - 1f) * tanHalf * aspect, (pos.y * 2f - 1f) * tanHalf, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / Screen.width, pos.y / Screen.height, pos.z));
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2,
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
}

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1,
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];

        public void SetPositions(Vector3[] positions)
        {
            positionCount = positions.Length;
            Array.Copy(positions, m_positions, positions.Length);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_props = new Dictionary<int, object>();

        public void Clear() => m_props.Clear();
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_props[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var p in other.m_props) m_props[p.Key] = p.Value;
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always empty, since this stub offers no way to set LODs.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public sealed class TrailRenderer : Renderer
    {
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    public class RenderTexture : Texture
    {
        private bool m_created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary destroys it, while Unity keeps
        /// released textures in a pool for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        public bool Create() => m_created = true;
        public bool IsCreated() => m_created;
        public void Release() => m_created = false;
    }

    public static class Graphics
    {
        // Nothing is drawn by the stand-in.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class GeometryUtility
    {
        // Planes in the engine's order (left, right, bottom, top, near, far), normals pointing into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 pos = t.position, fwd = t.forward, right = t.right, up = t.up;
            float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * camera.aspect);
            planes[0] = new Plane(Quaternion.AngleAxis(-halfH * Mathf.Rad2Deg, up) * right, pos);
            planes[1] = new Plane(Quaternion.AngleAxis(halfH * Mathf.Rad2Deg, up) * -right, pos);
            planes[2] = new Plane(Quaternion.AngleAxis(halfV * Mathf.Rad2Deg, right) * up, pos);
            planes[3] = new Plane(Quaternion.AngleAxis(-halfV * Mathf.Rad2Deg, right) * -up, pos);
            planes[4] = new Plane(fwd, pos + fwd * camera.nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * camera.farClipPlane);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = bounds.extents;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (p.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float vdot = Vector3.Dot(ray.direction, plane.normal);
            if (Math.Abs(vdot) < 1e-6f) return false;
            float enter = (-Vector3.Dot(ray.origin, plane.normal) - plane.distance) / vdot;
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(enter));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public sealed class ShaderVariantCollection : Object
    {
        private readonly List<ShaderVariant> m_variants = new List<ShaderVariant>();

        public struct ShaderVariant
        {
            public Shader shader;
            public Rendering.PassType passType;
            public string[] keywords;

            public ShaderVariant(Shader shader, Rendering.PassType passType, params string[] keywords)
            {
                this.shader = shader;
                this.passType = passType;
                this.keywords = keywords;
            }
        }

        public int variantCount => m_variants.Count;

        public bool Add(ShaderVariant variant)
        {
            // Equality is the struct default, so keywords compare by array reference: the same
            // keywords in a new array add a second variant, where Unity treats that as the variant
            // already present.
            if (m_variants.Contains(variant)) return false;
            m_variants.Add(variant);
            return true;
        }

        // Nothing to compile in the stand-in, so each step finishes the whole collection.
        public bool WarmUpProgressively(int variantCount) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32 = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }

    public enum PassType
    {
        Normal = 0,
        ScriptableRenderPipeline = 13,
        ScriptableRenderPipelineDefaultUnlit = 14,
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float lightDimmer { get; set; } = 1f;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode
        {
            Sky = 0,
            Color = 1,
            None = 2,
        }

        public ClearColorMode clearColorMode { get; set; }
        public Color backgroundColorHDR { get; set; }
    }

    public enum FrameSettingsField
    {
        CustomPass = 6,
    }

    public class HDRenderPipeline
    {
        // Harmony patches hook this step; the stand-in renders nothing, so culling always succeeds.
        private bool TryCull(Camera camera) => true;
    }
}
