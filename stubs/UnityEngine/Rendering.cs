// Stands in for the Unity engine (UnityEngine): renderers, materials, shaders, textures, sprites, meshes, cameras, lights and particles that keep the state set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        // No shader is loaded in the stand-in, so a lookup finds nothing.
        public static Shader Find(string name) => null;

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

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.m_props) m_props[p.Key] = p.Value;
        }

        public Shader shader { get; set; }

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
        public void SetTexture(int nameID, Texture value) => m_props[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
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
        private Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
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

        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights() => new Unity.Collections.NativeArray<BoneWeight1>(m_boneWeights, Unity.Collections.Allocator.None);
        public Unity.Collections.NativeArray<byte> GetBonesPerVertex() => new Unity.Collections.NativeArray<byte>(m_bonesPerVertex, Unity.Collections.Allocator.None);

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material material
        {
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
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? new Material[0]).Clone();
        }

        public Material[] sharedMaterials
        {
            get => materials;
            set => materials = value;
        }

        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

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
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            isPlaying = true;
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) if (ps != this) ps.isPlaying = true;
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            isPlaying = false;
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) if (ps != this) ps.isPlaying = false;
        }

        public void Clear() { }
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
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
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
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_props = new Dictionary<int, object>();

        public bool isEmpty => m_props.Count == 0;
        public void Clear() => m_props.Clear();
        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        public bool Create() => true;
        public void Release() { }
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
        public bool isWarmedUp { get; private set; }

        public bool Add(ShaderVariant variant)
        {
            if (m_variants.Contains(variant)) return false;
            m_variants.Add(variant);
            return true;
        }

        public void WarmUp() => isWarmedUp = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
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
    }

    public class HDRenderPipeline
    {
        // Harmony patches hook this step; the stand-in renders nothing, so culling always succeeds.
        private bool TryCull(Camera camera) => true;
    }
}
